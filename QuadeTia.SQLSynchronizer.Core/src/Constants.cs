/*
 * Holds one shared constant, the file name of an .asmx service.
 */
namespace QuadeTia.SQLSynchronizer.Core {
    public static class Constants {
        public const string virtualWebserviceFileName = "QuadeTiaSqlSyncService.asmx";
    }
}
