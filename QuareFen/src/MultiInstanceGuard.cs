using System;
using System.Threading;

namespace QuareFen
{
    /// <summary>
    /// Prevents multiple instances of an application from running by using a named mutex.
    /// </summary>
    public class MultiInstanceGuard
    {
        private Mutex mutex; // Mutex used to determine if another instance is running.
        private bool hasHandle = false; // Indicates whether this instance currently holds the mutex handle.
        private readonly string mutexName; // The name of the mutex to use.
        private readonly int ownerThreadId; // Managed Thread ID of the thread where this instance was created.
        private bool disposed = false; // Indicates whether the object has been disposed.

        /// <summary>
        /// Initializes a new instance of the MultiInstanceGuard class with a specified mutex name.
        /// </summary>
        /// <param name="mutexName">The name of the mutex to use.</param>
        public MultiInstanceGuard(string mutexName)
        {
            // "Local\" scopes the mutex to the current session, so copies run by other signed-in
            // users are not counted.
            this.mutexName = "Local\\" + mutexName;
            // A mutex belongs to the thread that acquired it, and ReleaseMutex throws on any other
            // thread, so every call is pinned to this one.
            this.ownerThreadId = Environment.CurrentManagedThreadId; // Capture the current thread ID.
        }

        private void EnsureCalledOnOwnerThread()
        {
            if (Environment.CurrentManagedThreadId != ownerThreadId)
            {
                throw new InvalidOperationException("This method must be called from the thread that created the instance.");
            }
        }

        public bool IsAnotherInstanceAlreadyRunning()
        {
            EnsureCalledOnOwnerThread();

            // Once the mutex is held, later calls return the same answer without touching it
            // again.
            if (!hasHandle)
            {
                try
                {
                    // One mutex is kept across calls, so a repeated check opens no new handle.
                    mutex ??= new Mutex(initiallyOwned: false, mutexName);
                    // A zero timeout polls without blocking; false means another process holds the
                    // mutex.
                    hasHandle = mutex.WaitOne(millisecondsTimeout: 0, exitContext: false);
                }
                catch (AbandonedMutexException)
                {
                    // The previous holder exited without releasing, and ownership passes to this
                    // thread, so this copy goes on as the only instance.
                    hasHandle = true;
                }
                catch (Exception)
                {
                    // Any other failure to create or wait on the mutex is reported as another
                    // instance running.
                    hasHandle = false;
                }
            }

            return !hasHandle;
        }

        /// <summary>
        /// Releases resources used by the MultiInstanceGuard instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the MultiInstanceGuard and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer runs on its own thread and touches no mutex, so only Dispose() is pinned.
            if (disposing)
            {
                EnsureCalledOnOwnerThread();
            }

            if (!disposed)
            {
                if (disposing)
                {
                    // Only the holder releases; a guard that lost the race just closes its handle.
                    if (hasHandle)
                    {
                        mutex.ReleaseMutex(); // Release the mutex handle if held by this instance.
                        hasHandle = false;
                    }
                    mutex?.Dispose(); // Dispose of the mutex if it exists.
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Finalizer to ensure unmanaged resources are released if Dispose is not called explicitly. 
        /// </summary>
        ~MultiInstanceGuard()
        {
            Dispose(false);
        }
    }
}
