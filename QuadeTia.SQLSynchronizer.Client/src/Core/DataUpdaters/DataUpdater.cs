/*
 * Abstract base for data updaters. A subclass fills the three connection and table fields,
 * implements Update, and reports through the Message, ProgressChanged and TableCompleted events,
 * which it raises via the protected On methods. Callers can set Cancel for the subclass to check.
 */
using System;
using QuadeTia.SQLSynchronizer.Client.Core.EventArgs;

namespace QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters
{
    // ReSharper disable once InconsistentNaming
    internal abstract class DataUpdater
    {
        protected string _localConnectionString;
        protected string _remoteConnectionString;
        protected string[] _selectedSourceTables;

        public abstract void Update();

        public event EventHandler<MessageEventArgs> Message;

        // ReSharper disable once InconsistentNaming
        protected void OnMessage(MessageEventArgs e)
        {
            // Each On method does nothing when no handler is attached, so an updater can run
            // without any subscribers.
            if (Message != null)
                Message(this, e);
        }

        public event EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressChanged;

        // ReSharper disable once InconsistentNaming
        protected void OnProgressChanged(System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, e);
        }

        public event EventHandler<TableCompletedEventArgs> TableCompleted;

        // ReSharper disable once InconsistentNaming
        protected void OnTableCompleted(TableCompletedEventArgs e)
        {
            if (TableCompleted != null)
                TableCompleted(this, e);
        }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public bool Cancel { get; set; }
    }
}
