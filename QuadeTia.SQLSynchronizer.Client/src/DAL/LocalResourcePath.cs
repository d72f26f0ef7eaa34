/*
 * Fixed paths under the application data folder for the local publish files: a bin folder and the
 * service .asmx file.
 */
using System.Windows.Forms;

namespace QuadeTia.SQLSynchronizer.Client.DAL
{
    static class LocalResourcePath
    {
        public static readonly string localDllFolder = string.Format("{0}\\Publish to Remote Server\\bin", Constants.AppDataFolderLocation);
        public static readonly string localAsmxPath = string.Format("{0}\\Publish to Remote Server\\QuadeTiaSqlSyncService.asmx", Constants.AppDataFolderLocation);
    }
}
