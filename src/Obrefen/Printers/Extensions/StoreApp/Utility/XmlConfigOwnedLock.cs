/*
 * Acquires a TrackableWaitHandle when constructed and releases it on Dispose, so a using block
 * holds the handle for its body. The wait first tries without blocking, then waits up to the
 * timeout. If that also fails, construction still completes but Owned stays false, so Dispose
 * releases nothing. Dispose passes true to ReleaseResourceIfOwned, which marks the release as the
 * expected one. It then drops the handle, so a second Dispose does nothing.
 */
using System;
using System.Threading;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    public class XmlConfigOwnedLock : IDisposable 
    {
        private ILoggingAndAssertions _loggingUtil;

        protected TrackableWaitHandle _theTrackableWaitHandle;
        /// <summary>
        /// 5000 ms applies when the two-argument constructor is used; the three-argument one
        /// replaces it.
        /// </summary>
        private readonly int _timeout = 5000;

        public XmlConfigOwnedLock(TrackableWaitHandle theWaitHandleToOwn, int timeout, ILoggingAndAssertions loggingUtil)
        {
            _loggingUtil = loggingUtil;
            _timeout = timeout;
            _theTrackableWaitHandle = theWaitHandleToOwn;
            Initialize();
        }

        public XmlConfigOwnedLock(TrackableWaitHandle theWaitHandleToOwn, ILoggingAndAssertions loggingUtil)
        {
            _loggingUtil = loggingUtil;
            _theTrackableWaitHandle = theWaitHandleToOwn;
            Initialize();
        }

        private void Initialize()
        {
            if (_theTrackableWaitHandle != null || _loggingUtil != null && _loggingUtil.Verify(_theTrackableWaitHandle != null))
            {
                try
                {
                    // A zero timeout returns at once: true if the handle was available and is now
                    // taken, false if it is not available.
                    bool alreadySignalled = _theTrackableWaitHandle.WaitOne(0);  // jump right over it if we're the only signal source
                    if (!alreadySignalled)
                    {
                        _loggingUtil?.Log3($"{_theTrackableWaitHandle.GetType().Name} already owned {_theTrackableWaitHandle.SafeWaitHandle().GetHashCode()}. Try again and wait for at most {_timeout} ms");
                        alreadySignalled = _theTrackableWaitHandle.WaitOne(_timeout);
                    }
                    if (!alreadySignalled)  // alreadySignalled incorrectly means acquired after this point. This is a safeguard to avoid either blocking or accessing with no signal.
                    {
                        _loggingUtil?.Unreachable($"Failed to acquire {_theTrackableWaitHandle.GetType().Name} WaitHandle {_theTrackableWaitHandle.SafeWaitHandle().GetHashCode()}. Timed out {_timeout} ms)? Don't block anymore, but don't flag that the synchronization object was acquired, either.");
                    }
                }
                catch (AbandonedMutexException ae)
                {
                    _loggingUtil?.LogErr($"AbandonedMutexException caught while trying to acquire the {_theTrackableWaitHandle.GetType().Name} WaitHandle {_theTrackableWaitHandle.SafeWaitHandle().GetHashCode()}. Continue as if acquired: {ae.Message}");
                    // Mutex.WaitOne throws AbandonedMutexException when the previous owner ended
                    // without releasing it, yet the mutex is then held by this thread.
                    // TrackableMutex.WaitOne never reaches its own Owned assignment in that case,
                    // so Owned is set here to let Dispose release the mutex.
                    _theTrackableWaitHandle.Owned = true;
                }
                catch (Exception e)
                {
                    _loggingUtil?.Unreachable($"Exception caught, {e.Message}, while trying to acquire the WaitHandl. Continue as if acquired. {_theTrackableWaitHandle.SafeWaitHandle().GetHashCode()}");
                }
            }
        }
        
        public void Dispose()
        {
            try
            {
                if (_theTrackableWaitHandle != null)
                {
                    _theTrackableWaitHandle.ReleaseResourceIfOwned(true);
                    // Cleared after releasing so that disposing twice does not release again.
                    _theTrackableWaitHandle = null;
                }
            }
            catch (Exception e)
            {
                _loggingUtil?.Unreachable($"Exception caught, {e.Message}, while trying to release the {_theTrackableWaitHandle.GetType().Name} waitHandle{_theTrackableWaitHandle.SafeWaitHandle().GetHashCode()}");
            }
        }
    }
}
