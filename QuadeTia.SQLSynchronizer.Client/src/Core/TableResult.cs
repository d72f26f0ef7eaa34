/*
 * Records one table's name and how many of its rows were updated.
 */
using System;

namespace QuadeTia.SQLSynchronizer.Client.Core
{
    [Serializable]
    public class TableResult
    {
        public string TableName { get; set; }
        public int NumberOfRowsUpdated { get; set; }
    }
}
