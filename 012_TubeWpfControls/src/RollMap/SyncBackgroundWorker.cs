/*
 * Extends BackgroundWorker with auto-reset events so a caller can pause, resume and await the
 * worker, and can defer closing a window until the worker has finished. SetClosePendig and
 * PauseAsyncWait both set areNewDataOrCancel to wake whatever is waiting on it. OnDoWork sets
 * areCompleted however it exits, and OnRunWorkerCompleted closes the requested window.
 */
using System.Windows;
using System.ComponentModel;
using System.Threading;

namespace TubeWpfControls.RollMap
{
    public class SyncBackgroundWorker : BackgroundWorker
    {
        private Window requestWindow;
        private bool closePending;

        public volatile bool Pause;

        /// <summary>
        /// Captured on the thread that constructs the worker, and null if that thread has no
        /// synchronization context.
        /// </summary>
        protected internal readonly SynchronizationContext UI = SynchronizationContext.Current;

        public AutoResetEvent areNewDataOrCancel = new AutoResetEvent(false);
        public AutoResetEvent areCompleted = new AutoResetEvent(false);
        public AutoResetEvent arePauseReached = new AutoResetEvent(false);
        public AutoResetEvent areResume = new AutoResetEvent(false);

        public SyncBackgroundWorker()
        {
            WorkerSupportsCancellation = true;
        }
        /// <summary>
        /// Sets both wake events so that a waiter blocked on new data or on resume can proceed; the
        /// window itself closes only in OnRunWorkerCompleted.
        /// </summary>
        protected internal void SetClosePendig(Window request)
        {
            requestWindow = request;
            closePending = true;
            areNewDataOrCancel.Set();
            areResume.Set();
        }

        protected internal bool Completed { get; set; }
        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            base.OnRunWorkerCompleted(e);
            Completed = true;

            if (closePending && requestWindow != null)
            {
                requestWindow.Close();
            }
        }
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            try
            {
                // This early return still passes through the finally block, so areCompleted is set
                // even when the handler never runs.
                if (CancellationPending) return;
                Completed = false;
                // Resets the close request at the start of each run, so a request from an earlier
                // run cannot close a window after this one.
                closePending = false;
                requestWindow = null;
                base.OnDoWork(e);
            }
            finally
            {
                areCompleted.Set();
            }
        }

        public void PauseAsyncWait()
        {
            Pause = true;
            areNewDataOrCancel.Set();
            // Blocks the caller until something sets arePauseReached; Pause stays true for the
            // whole wait.
            arePauseReached.WaitOne();
            Pause = false;
        }
        public void ResumeAsyncWait()
        {
            areResume.Set();
        }
    }
}
