using System.Threading;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// This class is used to assist with the synchronization of asynchronous calls using .Net BackgroundWorker
    /// with any exit from the main application.  This is necessary since it is not possible to cancel a .Net
    /// BackgroundWorker and hence applications frequently exit before the asynchronous calls are complete
    /// unless it is possible to syncrhonize the application with the asynchronous calls.
    /// </summary>
    internal class BackgroundWorkerTaskSynchronization
    {
        #region Member Data

        /// <summary>
        /// Count of started and not yet completed tasks; read and written only while holding
        /// _backgroundWorkerLock.
        /// </summary>
        private static int _backgroundWorkerCounter = 0;
        private static EventWaitHandle _eventWaitHandleBackgroundWorkerCompleted = null;
        private static readonly object _backgroundWorkerLock = new object();
        #endregion Member Data

        #region Public Methods

        /// <summary>
        /// Use this method before calling BackgroundWorker.RunWorkerAsync so that it
        /// is possible to detect when the BackgroundWorker task has completed.  You MUST call
        /// BackgroundWorkerTaskIsCompleted to indicate when your background worker has completed
        /// its work before your BackgroundWorker_RunWorkerCompleted method returns.
        /// </summary>
        internal static void BackgroundWorkerTaskIsStarting()
        {
            lock (_backgroundWorkerLock)
            {
                _backgroundWorkerCounter++;
                if (_eventWaitHandleBackgroundWorkerCompleted == null)
                {
                    // Created lazily by the first start; an auto-reset event releases a single
                    // waiter for each Set.
                    _eventWaitHandleBackgroundWorkerCompleted = new EventWaitHandle(false, EventResetMode.AutoReset);
                }
            }
        }

        /// <summary>
        /// Use this method to indicate that a BackgroundWorker.RunWorkerAsync task is complete.  You MUST call
        /// this method before your BackgroundWorker_RunWorkerCompleted method returns.
        /// </summary>
        internal static void BackgroundWorkerTaskIsCompleted()
        {
            lock (_backgroundWorkerLock)
            {
                _backgroundWorkerCounter--;
                // Throws if no start has ever happened, since the event is still null; each
                // completion must pair with one start.
                _eventWaitHandleBackgroundWorkerCompleted.Set();
            }
        }

        /// <summary>
        /// This method waits possibly forever until all background worker tasks started via a call
        /// to BackgroundWorkerTaskIsStarting complete.  This method will return without waiting if there are
        /// no pending background worker tasks.
        /// </summary>
        internal static void WaitForAllBackgroundWorkerTasksToComplete()
        {
            // The count is rechecked after every wake or timeout, so a missed signal costs at most
            // the 20-second wait.
            while (IsBackgroundWorkerTaskRunning())
            {
                if (_eventWaitHandleBackgroundWorkerCompleted != null)
                {
                    _eventWaitHandleBackgroundWorkerCompleted.WaitOne(20000);
                }
            }
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Return true as long as there are BackgroundWorkerTasks running
        /// </summary>
        /// <returns>Returns true if there are background worker tasks running, false if all background worker tasks are complete.</returns>
        private static bool IsBackgroundWorkerTaskRunning()
        {
            lock (_backgroundWorkerLock)
            {
                return (_backgroundWorkerCounter > 0);
            }
        }

        #endregion Internal Methods
    }
}
