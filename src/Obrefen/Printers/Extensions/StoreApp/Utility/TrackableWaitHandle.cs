using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    // This is a semaphore wrapper that keeps track of the current 'owner' (i.e., has been acquired [as opposed to the releaser of a semaphore if say. a Mutex].
    // This class is meant to work in conjunction with the 'using' keysword as follows - 
    // EXAMPLE Usage:
    // using (new XmlConfigOwnedLock(theTrackableSemaphoreOrMutex))
    // {
    //     Do work
    // } automatically release and clean up the synchronization object when the block is exited if it's owned (i.e., it becomes signalled or locked, usually by 'acquiring' it.)
    //
    // The only alternative with just an OwnedWaitHandle would be:
    // if (ownedSemaphore.WaitOne(timeout))
    // {
    //     Do work
    //     if (ownedSemaphore.Owned)  //Don't forget to ALWAYS check Owned. If we hit WaitHandle.WaitTimeout, the wait Timed out and never control setting Owned to true.
    //     {                          
    //         ownedSemaphore.Owned = false;
    //         ownedSemaphore.Release();
    //     }
    // }
    // else
    // {
    //     What if wait timed out?
    // }
    // 1. OwnedWaitHandleClass doesn't guarantee release. If there's an exception thrown after the _semaphore.Acquire() but before the ownedSemaphore.Owned=false and ownedSemaphore.Release(), you could leak locks and your app might hang forever
    // 2. XML code to do it right is horrible. And even in the right we call release() before we call assert because the asserts block
    public abstract class TrackableWaitHandle : IDisposable
    {
        /// <summary>
        /// Set by derived constructors. resetLoggingAndAssertionsInterface reads it, so it must not
        /// be null when that method is called.
        /// </summary>
        protected ILoggingAndAssertions _loggingUtil;


        protected TrackableWaitHandle() { }

        /// <summary>
        /// True only between a successful WaitOne and the next release. Release paths check it so
        /// one acquire is never released twice.
        /// </summary>
        public bool Owned { get; set; } = false;

        public abstract SafeWaitHandle SafeWaitHandle();

        public abstract bool WaitOne(int iTimeout);

        /// <summary>
        /// Pass true only from the lock class. A release with false still happens, but it is
        /// reported as an error.
        /// </summary>
        public abstract void ReleaseResourceIfOwned(bool fReleasedByLockClass = false);

        public abstract void Dispose();

        /// <summary>
        /// Replaces the logger only when the current one has no client component name. Otherwise
        /// the call has no effect.
        /// </summary>
        public void resetLoggingAndAssertionsInterface(ILoggingAndAssertions loggingUtil)
        {
            if (String.IsNullOrEmpty(_loggingUtil.ClientComponentName()))
            {
                _loggingUtil = loggingUtil;
            }
        }
    }
}
