/*
 * Serializable user name and password that a profile returns as its service credential under
 * FtpInstallation.
 */
using System;
namespace QuadeTia.SQLSynchronizer.Client.Core.ProfileType
{
    [Serializable]
    public class FTPProxyInstallSettings
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
