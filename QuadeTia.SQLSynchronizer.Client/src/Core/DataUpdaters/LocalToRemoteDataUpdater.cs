/*
 * Copies the selected tables from a local database to a remote one. Update turns off remote
 * constraints and triggers, then for each table a nested tableUploader deletes the remote rows and
 * inserts the local rows in chunks of the profile's RecordChunkSize. Message and progress events
 * are raised along the way, and constraints are turned back on when the loop ends.
 */
using System;
using System.ComponentModel;
using System.Data;
using QuadeTia.SQLSynchronizer.Client.Core.EventArgs;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Client.SqlSync;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters
{
    class LocalToRemoteDataUpdater :DataUpdater
    {
        public LocalToRemoteDataUpdater(string localConnectionString, string remoteConnectionString, string[] selectedSourceTables)
        {
            _localConnectionString = localConnectionString;
            _remoteConnectionString = remoteConnectionString;
            _selectedSourceTables = selectedSourceTables;
        }

        public override void Update()
        {
            // Resets the flag so a cancel from an earlier run does not stop this one; Cancel is
            // only checked between tables, so a table already started finishes.
            Cancel = false;

            using (SqlSyncService sync = SqlSyncServiceFactory.CreateSqlSyncService())
            {
                // Turned off on the remote database before any delete or insert; the finally block
                // turns them back on even when a table throws or Cancel breaks out.
                sync.EnableConstraintsAndTriggers(_remoteConnectionString, false);
                try
                {
                    foreach (string tableName in _selectedSourceTables)
                    {
                        if (Cancel)
                        {
                            break;
                        }
                        var ev = new MessageEventArgs { Message = String.Format("Uploading {0}", tableName) };
                        OnMessage(ev);
                        System.Diagnostics.Trace.WriteLine(String.Format("{0}: Uploading {1}", DateTime.Now, tableName));
                        tableUploader tu = new tableUploader(tableName,this);
                        
                        // Remote rows are removed before inserting, so the remote table ends up
                        // holding the local rows rather than having them appended.
                        tu.DeleteExistingRecords();
                        
                        tu.UploadRecords(Profile.Current.RecordChunkSize);
                    }
                }
                finally
                {
                    sync.EnableConstraintsAndTriggers(_remoteConnectionString, true);
                }
            }
        }

        class tableUploader
        {
            private readonly string _tableName;
            private readonly SqlSyncService _serv;
            private readonly LocalToRemoteDataUpdater _du;

            public tableUploader(string tableName,LocalToRemoteDataUpdater du)
            {
                _tableName = tableName;
                _du = du;
                _serv = SqlSyncServiceFactory.CreateSqlSyncService();
            }

            public void UploadRecords(int recordsAtOneTime)
            {
                DbOperator db = new DbOperator(_du._localConnectionString);
                int totRecords = db.GetTotalRecords(_tableName);
                int startRecord = 0;
                // The offset advances by the rows actually returned, and an empty chunk ends the
                // loop early. A total of zero skips the loop, so the progress division never runs
                // with a zero divisor.
                while (startRecord < totRecords)
                {
                    using (DataTable table = db.GetData(_tableName, startRecord, recordsAtOneTime))
                    {
                        if (table.Rows.Count == 0)
                        {
                            break;
                        }
                        table.TableName = _tableName;
                        uploadRecords(table);
                        startRecord += table.Rows.Count;
                    }
                    // Percent done after each chunk, e.g. 250 of 1000 rows gives 25.
                    _du.OnProgressChanged(new ProgressChangedEventArgs((startRecord * 100) / totRecords, null));
                }
            }

            private void uploadRecords(DataTable table)
            {
                _serv.InsertRecords(_du._remoteConnectionString, table, Profile.Current.WebServiceCredential.UserName, Profile.Current.WebServiceCredential.Password);
            }

            public void DeleteExistingRecords()
            {
                _serv.DeleteRecords(_du._remoteConnectionString, _tableName);
            }
        }
    }
}
