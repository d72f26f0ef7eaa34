/*
 * Selects which install settings a profile takes its web service credential from.
 */
namespace QuadeTia.SQLSynchronizer.Client.Core.ProfileType
{
    public enum InstallChoiceType
    {
        FtpInstallation,
        ManualProxyInstallation
    }
}
