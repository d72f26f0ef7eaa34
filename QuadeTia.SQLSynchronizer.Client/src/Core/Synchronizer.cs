/*
 * Runs an optional structure update and then an optional data update on a thread-pool thread, and
 * reports through events. Message and DataUpdaterProgressChanged handlers run on that worker
 * thread, not on the UI thread. Each completed table is added to the shared SyncResult. Stopped is
 * raised once at the end, whether the run succeeded or threw.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using QuadeTia.SQLSynchronizer.Client.Core.StructureUpdaters;
using QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters;
using QuadeTia.SQLSynchronizer.Client.Core.EventArgs;

namespace QuadeTia.SQLSynchronizer.Client.Core
{
    class Synchronizer
    {
        /// <summary>
        /// This is the caller's own instance, so its TableResults grows while the run is in
        /// progress.
        /// </summary>
        public SyncResult SyncResult { get; private set; } 

        readonly IStructureUpdater _structureUpdater;
        readonly DataUpdater _dataUpdater;

        public Synchronizer(IStructureUpdater structureUpdater, DataUpdater dataUpdater, SyncResult syncResult)
        {
            SyncResult = syncResult;

            _structureUpdater = structureUpdater;
            _dataUpdater = dataUpdater;

            // With no data updater, the run is structure-only and no data events are forwarded.
            if (_dataUpdater != null)
            {
                _dataUpdater.Message += (sender, e) => OnMessage(e);
                _dataUpdater.ProgressChanged += (sender, e) => OnDataUpdaterProgressChanged(e);
                _dataUpdater.TableCompleted += (sender, e) => _dataUpdater_TableCompleted(e);
            }
        }

        void _dataUpdater_TableCompleted(TableCompletedEventArgs e)
        {
            SyncResult.TableResults.Add(e.TableResult);
        }

        public event EventHandler<MessageEventArgs> Message;
        public event EventHandler Stopped;
        public event EventHandler<ProgressChangedEventArgs> DataUpdaterProgressChanged;

        private void OnDataUpdaterProgressChanged(ProgressChangedEventArgs e)
        {
            if (DataUpdaterProgressChanged != null) DataUpdaterProgressChanged(this, e);
        }

        private void DoWork()
        {
            // One args object is reused for every message, so a handler that keeps it will see
            // later text.
            var args = new MessageEventArgs();
            
            try
            {
                if (_structureUpdater != null)
                {
                    args.Message = "Updating structur...";
                    OnMessage(args);
                    // If this throws, the data update is skipped and the catch reports the
                    // exception's message instead of "All done!".
                    _structureUpdater.Update();
                }

                if (_dataUpdater != null)
                {
                    args.Message = "Updating data...";
                    OnMessage(args);
                    _dataUpdater.Update();
                }

                args.Message = "All done!";
                OnMessage(args);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                args.Message = ex.Message;
                OnMessage(args);
            }
            finally
            {
                // Raised after success and after failure, so listeners can always rely on it to
                // end the run.
                OnStopped(System.EventArgs.Empty);
            }
        }

        public void Start()
        {
            // Calling the delegate asynchronously runs DoWork on the thread pool, so Start returns
            // at once.
            var methodInvoker = new MethodInvoker(DoWork);

            var asyncCallback = new AsyncCallback(doWorkCallback);

            // The delegate is passed as state so the callback can reach it to call EndInvoke.
            methodInvoker.BeginInvoke(asyncCallback, methodInvoker);
        }

        private static void doWorkCallback(IAsyncResult result)
        {
            var methodInvoker = (MethodInvoker)result.AsyncState;

            // Ends the asynchronous call. DoWork catches its own exceptions, so only exceptions
            // from event handlers called inside its catch or finally would surface here.
            methodInvoker.EndInvoke(result);
        }

        private void OnMessage(MessageEventArgs e)
        {
            if (Message != null) Message(this, e);
        }

        private void OnStopped(System.EventArgs e)
        {
            if (Stopped != null) Stopped(this, e);
        }
    }
}
