/*
 * Wraps a Semaphore and records in Owned whether this object has taken a count from it: a
 * successful WaitOne sets Owned, and ReleaseResourceIfOwned returns one count only while Owned is
 * true. A release not made by the lock class, such as the one Dispose makes when Owned is still
 * set, is reported through the logging interface.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    public class TrackableSemaphore : TrackableWaitHandle
    {
        private Semaphore _semaphore = null;

        public TrackableSemaphore(Semaphore theSemaphore, ILoggingAndAssertions loggingUtil)
        {
            _loggingUtil = loggingUtil;
            _semaphore = theSemaphore;
            Owned = false;
        }

        public override SafeWaitHandle SafeWaitHandle()
        {
            return _semaphore.SafeWaitHandle;
        }

        public override bool WaitOne(int iTimeout)
        {
            // If the wait times out, false is returned and Owned stays as it was, so no count is
            // later given back for this wait.
            bool waited = _semaphore.WaitOne(iTimeout);
            if (waited)
            {
                Owned = true;
            }
            return waited;
        }

        public override void ReleaseResourceIfOwned(bool fReleasedByLockClass = false)
        {
            if (Owned)
            {
                try
                {
                    // Cleared first so that, if Release throws, Owned is already false and a
                    // second call gives nothing back.
                    Owned = false;
                    _semaphore.Release();
                    _loggingUtil.Assert(fReleasedByLockClass, $"Resources not released by the 'lock class' for this TrackableSemaphore {_semaphore.SafeWaitHandle.GetHashCode()}! Tell Quinn if you see this");
                    if (!fReleasedByLockClass)
                    {
                        _loggingUtil.LogErr($"Resources not released by the 'lock class' for this TrackableSemaphore {_semaphore.SafeWaitHandle.GetHashCode()}! Tell Quinn if you see this");
                    }
                }
                catch (Exception ex)
                {
                    _loggingUtil.Unreachable($"Exception, '{ex.Message}', calling Release in a TrackableSemaphore {_semaphore.SafeWaitHandle.GetHashCode()}!");
                }
            }
        }

        public override void Dispose()
        {
            ReleaseResourceIfOwned();
            _semaphore.Dispose();
        }
    }
}
