/*
 * Replaces the contents of each selected local table with the full contents of the remote one.
 * Each table's local rows are deleted first, and then all remote rows are fetched in pages through
 * the web service and inserted. Progress and message events are raised along the way. Local
 * constraints and triggers are off while this runs and are turned back on in a finally block.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using QuadeTia.SQLSynchronizer.Client.Core.EventArgs;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters
{
    class RemoteToLocalDataUpdater : DataUpdater
    {
        ///<summary>
        /// Initializes a new instance of the RemoteToLocalDataUpdater class with the target (repl subscription local serer), 
        ///source replication publisher server (remote), the user name and password to authenticate to the remote server.
        ///</summary>
        public RemoteToLocalDataUpdater(string localConnectionString, string remoteConnectionString, string[] selectedSourceTables)
        {
            _localConnectionString = localConnectionString;
            _remoteConnectionString = remoteConnectionString;
            _selectedSourceTables = selectedSourceTables;
        }

        /// <summary>
        /// Cancel is cleared first, so only a cancel requested during the run stops it, and it is
        /// checked only between tables.
        /// </summary>
        override public void Update()
        {
            Cancel = false;

            //Now we need to insert data into each table
            DbOperator dbOperator = new DbOperator(_localConnectionString);

            // Disabling constraints and triggers lets a table be emptied and refilled in any order
            // of tables; the finally restores them even when an exception escapes.
            dbOperator.EnableConstraintsAndTriggers(false);
            try
            {
                foreach (var tableName in _selectedSourceTables)
                {
                    if (Cancel)
                        break;

                    var mEvent = new MessageEventArgs { Message = string.Format("Downloading {0}", tableName) };
                    OnMessage(mEvent);
                    Trace.WriteLine(string.Format("{0}: Downloading {1}", DateTime.Now, tableName));

                    var tableDownloader = new tableDownloader(tableName, this);
                    // Deleting comes before downloading, so if the download stops early the table
                    // holds only the pages inserted up to that point.
                    tableDownloader.DeleteExistingRecords();
                    tableDownloader.DownloadRecords(Client.Core.ProfileType.Profile.Current.RecordChunkSize);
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
            private readonly RemoteToLocalDataUpdater _du;

            public tableDownloader(string tableName, RemoteToLocalDataUpdater du)
            {
                _tableName = tableName;
                _du = du;
                _serv = SqlSyncServiceFactory.CreateSqlSyncService();
            }

            public void DownloadRecords(int recordsAtOneTime)
            {
                var totalCount = _serv.GetTotalRecords(_du._remoteConnectionString, _tableName, Client.Core.ProfileType.Profile.Current.WebServiceCredential.UserName, Client.Core.ProfileType.Profile.Current.WebServiceCredential.Password);

                var i = 0;
                // i is the next page's start offset and the count inserted so far. An empty page
                // breaks the loop, and a totalCount of 0 skips it. With 1000 rows and a chunk of
                // 300, progress reports 30, 60, 90 and then 100.
                while (i < totalCount)
                {
                    var recordsCount = downloadRecords(i, recordsAtOneTime);
                    if (recordsCount == 0)
                        break;
                    i += recordsCount;
                    _du.OnProgressChanged(new ProgressChangedEventArgs(i * 100 / totalCount, null));
                }
            }

            /// <summary>
            /// Removes every local row of this table through its own DbOperator.
            /// </summary>
            public void DeleteExistingRecords()
            {
                DbOperator dbOperator = new DbOperator(_du._localConnectionString);
                dbOperator.DeleteRecords(_tableName);
            }

            /// <summary>
            /// Returns the number of rows the local insert reports for one page, and disposes the
            /// fetched table afterwards.
            /// </summary>
            private int downloadRecords(int startRecord, int maxRecords)
            {
                using (var dt = _serv.GetData(_du._remoteConnectionString, _tableName, startRecord, maxRecords, Client.Core.ProfileType.Profile.Current.WebServiceCredential.UserName, Client.Core.ProfileType.Profile.Current.WebServiceCredential.Password))
                {
                    var dbOperator = new DbOperator(_du._localConnectionString);
                    return dbOperator.InsertRecords(dt);
                }
            }
        }
    }
}
