/*
 * Implements IAsyncResult for an operation that some other code finishes by calling Complete,
 * which runs the callback and then signals the wait handle. The ManualResetEvent is only created
 * when AsyncWaitHandle is first read, using double-checked locking on guard, and is set at
 * creation if completion already happened. Dispose closes the handle.
 */
using System;
using System.Threading;
namespace Brivonix.Utils {
    public class AsyncResult : IAsyncResult, IDisposable {
        public AsyncCallback Callback => callback;
        public AsyncResult(AsyncCallback callback, object state) {
            this.callback = callback;
            this.state = state;
            complete = false;
        }
        public void Complete() {
            // Calls after the first return here, so a sequential second Complete neither reruns
            // the callback nor sets the handle again.
            if (complete) return;
            complete = true;
            // The callback runs before the handle is set, so a thread waiting on AsyncWaitHandle
            // wakes only after the callback returns.
            if (callback != null) callback(this);
            if (waithandle != null) waithandle.Set();
        }
        public object AsyncState => state;
        public WaitHandle AsyncWaitHandle {
            get {
                if (waithandle == null) {
                    lock (guard) {
                        if (waithandle == null) {
                            waithandle = new ManualResetEvent(false);
                            if (complete) waithandle.Set();
                        }
                    }
                }
                return waithandle;
            }
        }
        /// <summary>
        /// Completion is always reported as asynchronous.
        /// </summary>
        public bool CompletedSynchronously => false;
        public bool IsCompleted => complete;
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Clearing the field means a later read of AsyncWaitHandle builds a fresh event
                // rather than returning a closed one.
                if (waithandle != null) waithandle.Close();
                waithandle = null;
            }
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        AsyncCallback callback;
        object state;
        object guard = new object();
        volatile ManualResetEvent waithandle;
        volatile bool complete;
    }
}
