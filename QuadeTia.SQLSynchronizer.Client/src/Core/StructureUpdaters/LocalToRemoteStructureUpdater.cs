/*
 * Pushes the local database structure to the remote server. Update has DbOperator generate a
 * script table from the local connection and passes it to the sync service with the remote
 * connection, the whole-database flag and the selected table names. The service is disposed first,
 * then the script table.
 */
using System.Data;
using QuadeTia.SQLSynchronizer.Client.SqlSync;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core.StructureUpdaters
{
    class LocalToRemoteStructureUpdater : IStructureUpdater
    {
        private readonly string _localConnectionString;
        private readonly string _remoteConnectionString;
        private readonly bool _updateWholeDB;
        private readonly string[] _selectedSourceTables;

        public LocalToRemoteStructureUpdater(string localConnectionString, string remoteConnectionString, bool updateWholeDB, string[] selectedSourceTables)
        {
            _localConnectionString = localConnectionString;
            _remoteConnectionString = remoteConnectionString;
            _updateWholeDB = updateWholeDB;
            _selectedSourceTables = selectedSourceTables;
        }

        public void Update()
        {
            DbOperator db = new DbOperator(_localConnectionString);
            using (DataTable dt = db.GenerateScript())
            {
                // A new service is created for each call and released as soon as UpdateStructure
                // returns or throws.
                using (SqlSyncService sync = SqlSyncServiceFactory.CreateSqlSyncService())
                {
                    sync.UpdateStructure(_remoteConnectionString, _updateWholeDB, _selectedSourceTables, dt);
                }
            }
        }
    }
}
