/*
 * Returns a new SqlSyncService proxy pointed at the web service URL of the profile that is current
 * at the time of the call.
 */
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Client.SqlSync;

namespace QuadeTia.SQLSynchronizer.Client.Core
{
    static class SqlSyncServiceFactory
    {
        public static SqlSyncService CreateSqlSyncService()
        {
            return new SqlSyncService
            {
                Url = Profile.Current.WebServiceUrl
            };
        }
    }
}
