/*
 * Wraps a Mutex and records in Owned whether this object currently holds it: a successful WaitOne
 * sets Owned, and ReleaseResourceIfOwned releases the mutex only while Owned is true. A lock class
 * is expected to do that release. A release made any other way, as from Dispose while Owned is
 * still set, is reported through the logging interface before Dispose frees the mutex.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    public class TrackableMutex : TrackableWaitHandle
    {
        private Mutex _mutex = null;

        public TrackableMutex(Mutex theMutex, ILoggingAndAssertions loggingUtil)
        {
            _loggingUtil = loggingUtil;
            _mutex = theMutex;
            Owned = false;
        }

        public override SafeWaitHandle SafeWaitHandle()
        {
            return _mutex.SafeWaitHandle;
        }

        public override bool WaitOne(int iTimeout)
        {
            bool waited = _mutex.WaitOne(iTimeout);
            // A timed-out wait returns false and leaves Owned unchanged, so nothing is released
            // later for it.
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
                    // Owned is cleared before the release so that a ReleaseMutex that throws is
                    // not tried again by a later call.
                    Owned = false;
                    _mutex.ReleaseMutex();
                    _loggingUtil.Assert(fReleasedByLockClass, $"Resources not released by the 'lock class' for this TrackableMutex {_mutex.SafeWaitHandle.GetHashCode()}! Tell Quinn if you see this");
                    if (!fReleasedByLockClass)
                    {
                        _loggingUtil.LogErr($"Resources not released by the 'lock class' for this TrackableMutex {_mutex.SafeWaitHandle.GetHashCode()}! Tell Quinn if you see this");
                    }
                }
                catch (Exception ex)
                {
                    _loggingUtil.Unreachable($"Exception, '{ex.Message}', calling ReleaseMutex in a TrackableMutex {_mutex.SafeWaitHandle.GetHashCode()}!");
                }
            }
        }

        public override void Dispose()
        {
            ReleaseResourceIfOwned();
            _mutex.Dispose();
        }
    }
}
