/*
 * Groups several downloads so they can be cancelled, paused and resumed together, and tracks their
 * combined byte count and recent transfer rate. Adding a download subscribes the group to its
 * Progress event. Every reported chunk then flows into CollectBytes, which adds to BytesRead and
 * appends a timestamped data point to a 30-second window. DataRate reads that window under the
 * same SyncRoot lock. A download added while the group is paused is paused at once, and
 * CollectStats sums each member's per-source traffic from a snapshot of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivonix.Utils;

namespace Brivonix.Web
{
    public class DownloadGroup : List<IDownloadEvents>
    {
        /// <summary>
        /// Hides List.Add rather than overriding it, so only calls made through a DownloadGroup
        /// reference subscribe to Progress and honour the paused state; adding through a List or
        /// IList reference skips both.
        /// </summary>
        public new void Add(IDownloadEvents d)
        {
            base.Add(d);
            d.Progress += this.CollectBytes;
            if (IsPaused)
            {
                d.Pause();
            }
        }

        public void Cancel()
        {
            foreach (var d in this)
            {
                d.Cancel();
            }
        }

        public void Pause()
        {
            // The flag is set before the members are paused, and Resume clears it only after
            // resuming them.
            IsPaused = true;
            foreach (var d in this)
            {
                d.Pause();
            }
        }
        
        public void Resume()
        {
            foreach (var d in this)
            {
                d.Resume();
            }
            IsPaused = false;
        }

        public IEnumerable<TrafficStat> CollectStats()
        {
            var ds = new Dictionary<string, TrafficStat>();
            IEnumerable<IDownloadEvents> list;

            lock (SyncRoot)
            {
                // The list is copied under the lock so that the members' own CollectStats calls
                // run outside it.
                list = this.ToList();
            }

            foreach (var d in list)
            {
                var stats = d.CollectStats();
                // A member may have no statistics, for example a Fallback whose queue is empty,
                // and is skipped.
                if (stats == null)
                {
                    continue;
                }
                foreach (var s in stats)
                {
                    TrafficStat total = null;
                    // Totals are merged by Source: two members each reporting source "x" with 100
                    // and 50 downloaded bytes give one entry with 150.
                    if (!ds.TryGetValue(s.Source, out total))
                    {
                        total = new TrafficStat { Source = s.Source };
                        ds.Add(total.Source, total);
                    }
                    total.DownloadedBytes += s.DownloadedBytes;
                    total.UploadedBytes += s.UploadedBytes;
                }
            }

            return ds.Values;
        }

        private void CollectBytes(object sender, DataCountEventArgs e)
        {
            lock (SyncRoot)
            {
                BytesRead += e.ByteCount;
                var ts = DateTime.Now;
                // Each point spans from the previous chunk's arrival to now. For the very first
                // chunk lastData_ is still the default DateTime, so that point is older than the
                // window and is trimmed straight away: it counts toward BytesRead but not toward
                // the rate.
                info_.Enqueue(new DataPoint { byteCount = e.ByteCount, start = lastData_, end = ts });

                // Trim old data.
                DateTime lookBack = ts - infoPeriod_;
                // Drops points whose start lies more than infoPeriod_ before now.
                while (info_.Any() && info_.Peek().start < lookBack)
                {
                    info_.Dequeue();
                }

                lastData_ = ts;
            }
        }

        private double CalculateDataRate()
        {
            lock (SyncRoot)
            {
                if (!info_.Any())
                {
                    return 0;
                }

                // Trim old data.
                DateTime lookBack = DateTime.Now - infoPeriod_;
                while (info_.Any() && info_.Peek().start < lookBack)
                {
                    info_.Dequeue();
                }

                if (!info_.Any())
                {
                    // With nothing left in the window, the queue's spare storage is released.
                    info_.TrimExcess();
                    return 0;
                }

                // The rate is total bytes over the summed intervals: points of 1000 bytes over 0.5
                // s and 3000 bytes over 1.5 s give 4000 / 2 = 2000 bytes per second.
                double count = 0;
                TimeSpan span = new TimeSpan();
                foreach (var info in info_)
                {
                    count += info.byteCount;
                    span += info.end - info.start;
                }
                return count / span.TotalSeconds;
            }
        }

        /// <summary>
        /// The 30-second window is static and shared by every group.
        /// </summary>
        private static TimeSpan infoPeriod_ = new TimeSpan(0, 0, 30);

        private DateTime lastData_;
        private Queue<DataPoint> info_;
        /// <summary>
        /// The list's ICollection.SyncRoot guards info_, lastData_, BytesRead and the snapshot
        /// taken in CollectStats.
        /// </summary>
        public object SyncRoot { get { return ((System.Collections.ICollection)this).SyncRoot; } }

        public bool IsPaused { get; private set; }
        public long BytesRead { get; private set; }
        public double DataRate { get { return CalculateDataRate(); } }

        public DownloadGroup()
        {
            info_ = new Queue<DataPoint>();
        }


    }
}
