/*
 * Copies rows that exist locally but not yet remotely, table by table. For each selected table, a
 * tableUploader reads the highest identity value on the remote side. It then pages local rows
 * above that value and inserts them remotely in chunks sized by the current profile, raising
 * progress after each chunk. Update wraps the loop so remote constraints and triggers are off
 * during inserts and switched back on afterwards, and it raises a message before each table and a
 * completion event after it.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using QuadeTia.SQLSynchronizer.Client.Core.EventArgs;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Client.SqlSync;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters
{
    internal class NewDataOnlyLocalToRemoteDataUpdater : DataUpdater
    {
        public NewDataOnlyLocalToRemoteDataUpdater(
                    string localConnectionString,
                    string remoteConnectionString,
                    string[] selectedSourceTables)
        {
            _localConnectionString = localConnectionString;
            _remoteConnectionString = remoteConnectionString;
            _selectedSourceTables = selectedSourceTables;
        }

        public override void Update()
        {
            // Cancel is cleared at the start, so a cancel set before Update is called has no
            // effect. It is then checked only between tables, so a table that is already uploading
            // finishes.
            Cancel = false;
            using (SqlSyncService sqlServ = SqlSyncServiceFactory.CreateSqlSyncService())
            {
                sqlServ.EnableConstraintsAndTriggers(_remoteConnectionString, false); // disable triggers/constraints temporarily
                try
                {
                    foreach (string tableName in _selectedSourceTables)
                    {
                        if (Cancel) break;

                        var startMessage = new MessageEventArgs() { Message = string.Format("Uploading {0}", tableName) };
                        OnMessage(startMessage);
                        Trace.WriteLine(string.Format("{0}: Uploading {1}", DateTime.Now, tableName));
                        var tbUploader = new tableUploader(tableName, this);
                        var numOfRecordUploaded = tbUploader.UploadRecords(Profile.Current.RecordChunkSize);

                        var tbResult = new TableResult { TableName = tableName, NumberOfRowsUpdated = numOfRecordUploaded };
                        OnTableCompleted(new TableCompletedEventArgs { TableResult = tbResult });
                    }
                }
                finally
                {
                    // Running this in finally restores constraints and triggers even when an
                    // upload throws or Cancel stops the loop.
                    sqlServ.EnableConstraintsAndTriggers(_remoteConnectionString, true); // enable back on constraints
                }
            }
        }

        private class tableUploader
        {
            private readonly string _tableName;
            private readonly SqlSyncService _serv;
            private readonly NewDataOnlyLocalToRemoteDataUpdater _du;
            public tableUploader(string tableName, NewDataOnlyLocalToRemoteDataUpdater du)
            {
                _tableName = tableName;
                _du = du;
                _serv = SqlSyncServiceFactory.CreateSqlSyncService();
            }

            public int UploadRecords(int recordsAtOneTime)
            {
                string identityColumnName = _serv.GetIdentityColumnName(Profile.Current.RemoteConnString, _tableName);
                long? maxIdValue = _serv.GetMaxIdValue(Profile.Current.RemoteConnString, _tableName);

                // Rows are chosen by identity: with a remote maximum of 120 and identity column
                // Id, the condition is "[Id] > 120". A null maximum selects every local row with
                // "1=1". Closing brackets are doubled to keep the column name inside its brackets.
                string condition = maxIdValue == null ? "1=1" : string.Format("[{0}] > {1}", (identityColumnName ?? string.Empty).Replace("]", "]]"), maxIdValue.Value);
                var dbOp = new DbOperator(_du._localConnectionString);

                // totalRecords is counted once up front; when it is zero the loop never runs, so
                // the percentage below never divides by zero.
                int totalRecords = dbOp.GetTotalRecordsWhere(_tableName, condition);
                int recordsUploaded = 0;
                // Paging uses the running uploaded count as offset; a chunk that comes back empty
                // ends the loop.
                while (recordsUploaded < totalRecords)
                {
                    using (DataTable dt = dbOp.GetDataWhere(_tableName, condition, recordsUploaded, recordsAtOneTime))
                    {
                        if (dt.Rows.Count == 0) break;
                        dt.TableName = _tableName;
                        uploadRecords(dt);
                        recordsUploaded += dt.Rows.Count;
                    }

                    // The percentage uses integer division, so 250 of 1000 rows gives 25.
                    _du.OnProgressChanged(new ProgressChangedEventArgs(recordsUploaded * 100 / totalRecords, null));
                }

                return recordsUploaded;
            }


            private void uploadRecords(DataTable table)
            {
                _serv.InsertRecords(
                    _du._remoteConnectionString,
                    table,
                    Profile.Current.WebServiceCredential.UserName,
                    Profile.Current.WebServiceCredential.Password);

            }
        }
    }
}
