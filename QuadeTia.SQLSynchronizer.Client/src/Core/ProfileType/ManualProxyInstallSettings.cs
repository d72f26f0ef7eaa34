/*
 * Serializable pair of user name and password strings, with no logic.
 */
using System;
namespace QuadeTia.SQLSynchronizer.Client.Core.ProfileType
{
    [Serializable]
    public class ManualProxyInstallSettings
    {
        public string UserName { get; set; }
        public string PassWord { get; set; }
    }
}
