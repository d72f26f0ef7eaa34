/*
 * Holds the outcome of one synchronization run. Synchronizer adds one TableResult to it for each
 * table the data update completes.
 */
using System;
using System.Collections.Generic;

namespace QuadeTia.SQLSynchronizer.Client.Core
{
    [Serializable]
    public class SyncResult
    {
        public string Action { get; set; }
        public string Option { get; set; }
        public string Selections { get; set; }

        public List<TableResult> TableResults { get; private set; }

        public SyncResult() 
        {
            // The list is created here so results can be appended without a null check.
            TableResults = new List<TableResult>();
        }
    }
}
