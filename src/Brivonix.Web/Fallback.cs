/*
 * Runs a queue of alternative downloads in turn until one produces a local file, re-raising each
 * item's Response, DownloadStart and Progress events as its own. Run starts the head of the queue
 * and chains ItemFailed. When a failure is not a cancellation, not fatal under Decision and not a
 * disk-full IOException, Next disposes and drops the head and Run retries with the new one.
 * Cancel, Pause, Resume and CollectStats act only on the current head. Because it implements
 * IDownloadEvents itself, a Fallback can be added to a DownloadGroup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Brivonix.Utils;

namespace Brivonix.Web
{
    public sealed class WebResponseArgs : EventArgs
    {
        public System.Net.WebResponse Response { get; private set; }

        internal WebResponseArgs(System.Net.WebResponse res)
        {
            Response = res;
        }
    }

    /// <summary>
    /// Tries each item in turn until one of them succeeds.
    /// </summary>
    public class Fallback : IDownloadEvents
    {
        // Note that the downloader is held by this class, not the items in
        // the collection as they are short-lived.  Items are also removed
        // from the list on failure for this reason (and to prevent failed
        // downloaders from being triggered from events).
        private Queue<IDownloadEvents> items_;
        
        /// <summary>
        /// When null, every exception except a disk-full IOException moves on to the next item.
        /// </summary>
        public IFallbackContinueDecision Decision { get; set; }

        public event EventHandler<WebResponseArgs> Response;
        public event EventHandler<DownloadedArgs> DownloadStart;
        public event EventHandler<DataCountEventArgs> Progress;

        public Fallback()
        {
            items_ = new Queue<IDownloadEvents>();
        }

        /// <summary>
        /// Items must be added before Run, which starts from the current head.
        /// </summary>
        public void Add(IDownloadEvents e)
        {
            e.Response += this.DoResponse;
            e.DownloadStart += this.DoDownloadStart;
            e.Progress += this.DoProgress;

            items_.Enqueue(e);
        }
        
        public IEnumerable<IDownloadEvents> Items()
        {
            return items_;
        }

        private void DoResponse(object sender, WebResponseArgs e)
        {
            if (Response != null)
            {
                Response.Invoke(sender, e);
            }
        }

        private void DoDownloadStart(object sender, DownloadedArgs e)
        {
            if (DownloadStart != null)
            {
                DownloadStart.Invoke(sender, e);
            }
        }

        private void DoProgress(object sender, DataCountEventArgs e)
        {
            if (Progress != null)
            {
                Progress.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Shift down the queue.
        /// </summary>
        public bool Next()
        {
            // Disposes the head if it is IDisposable, then reports whether another item remains;
            // on an empty queue it returns false.
            if (items_.Any())
            {
                IDisposable item = items_.Dequeue() as IDisposable;
                if (item != null)
                {
                    item.Dispose();
                }
            }
            return items_.Any();
        }

        public void Cancel()
        {
            if (items_.Any())
            {
                items_.Peek().Cancel(); 
            }
        }

        public void Pause()
        {
            if (items_.Any())
            {
                items_.Peek().Pause();
            }
        }

        public void Resume()
        {
            if (items_.Any())
            {
                items_.Peek().Resume();
            }
        }

        public IEnumerable<TrafficStat> CollectStats()
        {
            return items_.Any() ? items_.Peek().CollectStats() : null;
        }

        public Task<DownloadedArgs> Run()
        {
            // Requires a non-empty queue, since Queue.Peek throws InvalidOperationException
            // otherwise.
            return items_.Peek().Run().ContinueWith(ItemFailed).Unwrap();
        }

        private Task<DownloadedArgs> ItemFailed(Task<DownloadedArgs> t)
        {
            TaskCompletionSource<DownloadedArgs> src;

            // Success means the task completed and produced a non-empty LocalFile; a completed
            // result without a file falls through and is handled like a failure.
            if (t.Status == TaskStatus.RanToCompletion &&
                !String.IsNullOrEmpty(t.Result.LocalFile))
            {
                src = new TaskCompletionSource<DownloadedArgs>();
                src.TrySetResult(t.Result);
                return src.Task;
            }

            // A cancelled item never moves on to the next one.
            if (!t.IsCanceled)
            {
                if (t.Exception != null)
                {
                    foreach (Exception e in t.Exception.Flatten().InnerExceptions)
                    {
                        // Decision can stop the chain on any inner exception, and the result then
                        // faults with that exception alone.
                        if (Decision != null && !Decision.ShallContinue(e))
                        {
                            src = new TaskCompletionSource<DownloadedArgs>();
                            src.TrySetException(e);
                            return src.Task;
                        }

                        var err = e as IOException;
                        // A disk-full IOException also ends the chain instead of trying the next
                        // item.
                        if (err != null && Marshal.GetHRForException(err) == -2147024784 /* disk full */)
                        {
                            src = new TaskCompletionSource<DownloadedArgs>();
                            src.TrySetException(e);
                            return src.Task;
                        }
                    }
                }

                // When no items remain, control falls through and the last item's outcome is
                // passed on.
                if (Next())
                {
                    return Run();
                }
            }

            // Mirrors the final item's status: its result, a cancellation, or its
            // AggregateException.
            src = new TaskCompletionSource<DownloadedArgs>();
            if (t.Status == TaskStatus.RanToCompletion)
            {
                src.TrySetResult(t.Result);
            }
            else if (t.Status == TaskStatus.Canceled)
            {
                src.TrySetCanceled();
            }
            else
            {
                src.TrySetException(t.Exception);
            }
            return src.Task;
        }
    }
}
