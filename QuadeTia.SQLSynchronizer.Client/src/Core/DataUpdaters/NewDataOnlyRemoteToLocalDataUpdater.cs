/*
 * Downloads only the rows that are newer than what the local database already holds, one selected
 * table after another. For each table it takes the highest local identity value and asks the
 * remote web service to count and then page through the rows above it, inserting each page
 * locally. It raises message, progress and table-completed events as it goes. Local constraints
 * and triggers stay off for the whole run and are switched back on in a finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using QuadeTia.SQLSynchronizer.Client.Core.EventArgs;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters
{
    class NewDataOnlyRemoteToLocalDataUpdater : DataUpdater
    {
        ///<summary>
        /// Initializes a new instance of the NewDataOnlyRemoteToLocalDataUpdater class with the target (repl subscription local serer), 
        ///source replication publisher server (remote), the user name and password to authenticate to the remote server.
        ///This class is used when an installation (that has sync-ed before) is doing a sync to download newer data that we do not already have in the target
        ///database.
        ///</summary>
        public NewDataOnlyRemoteToLocalDataUpdater(string localConnectionString, string remoteConnectionString, string[] selectedSourceTables)
        {
            _localConnectionString = localConnectionString;
            _remoteConnectionString = remoteConnectionString;
            _selectedSourceTables = selectedSourceTables;
        }

        /// <summary>
        /// Cancel is reset on entry, so a Cancel set before this call has no effect; it only stops
        /// the run if set while the tables are being processed.
        /// </summary>
        override public void Update()
        {
            Cancel = false;

            DbOperator dbOperator = new DbOperator(_localConnectionString);

            // Constraints and triggers are turned off before any insert, and the outer finally
            // turns them back on whether the loop ends normally, by cancel or by an exception.
            dbOperator.EnableConstraintsAndTriggers(false);
            try
            {
                try
                {
                    foreach (var tableName in _selectedSourceTables)
                    {
                        // Cancel is checked only between tables, so a table that has started
                        // downloading runs to its end.
                        if (Cancel)
                            break;

                        var mEvent = new MessageEventArgs { Message = string.Format("Downloading {0}", tableName) };
                        OnMessage(mEvent);
                        Trace.WriteLine(string.Format("{0}: Downloading {1}", DateTime.Now, tableName));

                        var tableDownloader = new tableDownloader(tableName, this);

                        // Each access to Profile.Current reloads the profile from its file, so the
                        // chunk size is read fresh for every table.
                        var rowsDownloadedCount = tableDownloader.DownloadRecords(Client.Core.ProfileType.Profile.Current.RecordChunkSize);

                        var result = new TableResult
                        {
                            TableName = tableName,
                            NumberOfRowsUpdated = rowsDownloadedCount
                        };

                        // NumberOfRowsUpdated is the count of rows inserted locally, which can be
                        // lower than the remote count if a page comes back empty.
                        OnTableCompleted(new TableCompletedEventArgs { TableResult = result });
                    }
                }
                catch (Exception ex)
                {
                    // The exception is traced and then rethrown unchanged, and the outer finally
                    // still runs.
                    Trace.WriteLine(ex.ToString());
                    throw;
                }
            }
            finally
            {
                dbOperator.EnableConstraintsAndTriggers(true);
            }
        }

        /// <summary>
        /// A class that can download the table data, add it to our local database
        /// </summary>
        private class tableDownloader
        {
            private readonly string _tableName;
            private readonly Client.SqlSync.SqlSyncService _serv;
            private readonly NewDataOnlyRemoteToLocalDataUpdater _du;

            /// <summary>
            /// Each table gets its own web service proxy, built from the current profile's URL.
            /// </summary>
            public tableDownloader(string tableName, NewDataOnlyRemoteToLocalDataUpdater du)
            {
                _tableName = tableName;
                _du = du;
                _serv = SqlSyncServiceFactory.CreateSqlSyncService();
            }

            public int DownloadRecords(int recordsAtOneTime)
            {
                DbOperator dbOperator = new DbOperator(_du._localConnectionString);

                var identityColumn = dbOperator.GetIdentityColumnName(_tableName);

                var maxVal = dbOperator.GetMaxIdValue(_tableName);

                // With no local maximum the filter "1=1" fetches every remote row. With identity
                // column Id and a maximum of 250 it becomes "[Id] > 250".
                var where = (maxVal == null) ? "1=1" : string.Format("[{0}] > {1}", identityColumn, maxVal.Value);

                var totalCount = _serv.GetTotalRecordsWhere(_du._remoteConnectionString, _tableName, @where, Client.Core.ProfileType.Profile.Current.WebServiceCredential.UserName, Client.Core.ProfileType.Profile.Current.WebServiceCredential.Password);

                var i = 0;
                // i is both the start offset of the next page and the running count of inserted
                // rows. A page that inserts nothing ends the loop, so it cannot spin forever when
                // the remote returns fewer rows than it counted. With 250 rows and a chunk of 100,
                // progress goes 40, 80, 100, and integer division truncates. When totalCount is 0
                // the loop is skipped and nothing is divided.
                while (i < totalCount)
                {
                    var recordsCount = downloadRecords(where, i, recordsAtOneTime);
                    if (recordsCount == 0)
                        break;
                    i += recordsCount;
                    _du.OnProgressChanged(new ProgressChangedEventArgs(i * 100 / totalCount, null));
                }

                return i;
            }

            private int downloadRecords(string where, int startRecord, int maxRecords)
            {
                // The remote page is disposed once its rows have been inserted through a fresh
                // local DbOperator.
                using (var dt = _serv.GetDataWhere(_du._remoteConnectionString, _tableName, where, startRecord, maxRecords, Client.Core.ProfileType.Profile.Current.WebServiceCredential.UserName, Client.Core.ProfileType.Profile.Current.WebServiceCredential.Password))
                {
                    var dbOperator = new DbOperator(_du._localConnectionString);
                    return dbOperator.InsertRecords(dt);
                }
            }
        }
    }
}
