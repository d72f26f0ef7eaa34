/*
 * Brings the local database's structure, not its data, in line with the remote one. It asks the
 * remote web service for a generated schema script, using the current profile's credentials. The
 * resulting table goes to StructureHelper together with the local connection string, the
 * whole-database flag and the selected tables, and StructureHelper applies it to the local
 * database.
 */
using System.Data;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Client.SqlSync;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core.StructureUpdaters
{
    class RemoteToLocalStructureUpdater : IStructureUpdater
    {
        readonly string _localConnectionString;
        readonly string _remoteConnectionString;
        /// <summary>
        /// Passed on to StructureHelper unchanged; this class does not act on it itself.
        /// </summary>
        readonly bool _updateWholeDB;
        readonly string[] _selectedSourceTables;

        public RemoteToLocalStructureUpdater(string localConnectionString, string remoteConnectionString, bool updateWholeDB, string[] selectedSourceTables)
        {
            _localConnectionString = localConnectionString;
            _remoteConnectionString = remoteConnectionString;
            _updateWholeDB = updateWholeDB;
            _selectedSourceTables = selectedSourceTables;
        }

        /// <summary>
        /// Updates the local db structure (not data). This is required only if the remote structure is different. and the user has agreed at the UI level)
        /// </summary>
        public void Update()
        {
            // Both the proxy and the script table are disposed once UpdateTargetDB returns or
            // throws.
            using (var serv = SqlSyncServiceFactory.CreateSqlSyncService())
            {
                // Each Profile.Current access reloads the profile file, so the user name and
                // password come from two separate loads.
                using (DataTable dt = serv.GenerateScript(_remoteConnectionString, Profile.Current.WebServiceCredential.UserName, Profile.Current.WebServiceCredential.Password))
                {
                    var helper = new StructureHelper(_localConnectionString, dt, _updateWholeDB, _selectedSourceTables);
                    helper.UpdateTargetDB();
                }
            }
        }
    }
}
