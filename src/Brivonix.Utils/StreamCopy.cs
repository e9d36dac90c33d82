/*
 * Copies in fixed-size chunks on a thread-pool thread. The caller starts with BeginCopy and must
 * call EndCopy to learn the outcome, which rethrows a worker error or reports a Stop.
 */
using System;
using System.IO;
using System.Threading;
namespace Brivonix.Utils {
    /// <summary>
    /// Copies one stream into another on a worker thread, raising BytesWritten after each
    /// chunk. Dispose flushes and closes the destination.
    /// </summary>
    public class StreamCopy : IDisposable {
        public event EventHandler<DataCountEventArgs> BytesWritten;
        public StreamCopy(Stream source, Stream dest, byte[] buffer) {
            source_ = source;
            dest_ = dest;
            buffer_ = buffer ?? new byte[64 * 1024];
        }
        public IAsyncResult BeginCopy(AsyncCallback callback, object state) {
            var result = new AsyncResult(callback, state);
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    int read;
                    // stopped_ is checked before each read, so Stop takes effect after the chunk
                    // in progress; a read of 0 ends the copy.
                    while (!stopped_ && (read = source_.Read(buffer_, 0, buffer_.Length)) > 0) {
                        dest_.Write(buffer_, 0, read);
                        var handler = BytesWritten;
                        if (handler != null) handler(this, new DataCountEventArgs(read));
                    }
                }
                catch (Exception e) {
                    error_ = e;
                }
                // This runs after both success and failure, so the wait in EndCopy always returns.
                result.Complete();
            });
            return result;
        }
        public void EndCopy(IAsyncResult result) {
            result.AsyncWaitHandle.WaitOne();
            // A stopped copy is incomplete, so it must never look like a finished one.
            if (stopped_) throw new OperationCanceledException("Copy stopped", error_);
            // The worker sets error_ before Complete, so it is visible here once the wait returns.
            if (error_ != null) throw error_;
        }
        public void Stop() {
            stopped_ = true;
        }
        public void Dispose() {
            if (dest_ != null) {
                // Close runs even if Flush throws, and dest_ is nulled so a second Dispose does
                // nothing; the source is not closed.
                try {
                    dest_.Flush();
                }
                finally {
                    dest_.Close();
                    dest_ = null;
                }
            }
        }
        Stream source_;
        Stream dest_;
        byte[] buffer_;
        volatile bool stopped_;
        volatile Exception error_;
    }
}
