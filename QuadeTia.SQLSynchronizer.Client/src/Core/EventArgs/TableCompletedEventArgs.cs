/*
 * Carries the TableResult of one finished table to event handlers.
 */
using System;

namespace QuadeTia.SQLSynchronizer.Client.Core.EventArgs
{
    [Serializable]
    public class TableCompletedEventArgs : System.EventArgs
    {
        public TableResult TableResult;
    }
}
