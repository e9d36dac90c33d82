/*
 * Wraps the engine's session and its jobs behind handles from NativeMethods.Pin. The constructor
 * pins a Session, and each added job is pinned and handed to a new Torrent. Torrents are kept by
 * hash in a map of weak references, which the engine's jobs use to find the Torrent their events
 * go to. A Torrent's handle is freed in RemoveTorrent, and Cleanup closes the session before
 * freeing the manager's own handle.
 */
using System;
using System.Collections.Generic;

namespace Brivonix.Torrent
{
    public unsafe partial class TorrentMan
    {
        public TorrentMan(ITorrentEvents events, HttpSeedParams p)
        {
            // Weak references, so the map never keeps a Torrent alive; it is locked wherever it is
            // changed.
            torrents_ = new Dictionary<ulong, WeakReference>();
            pTorrentMan_ = (Internal.ITorrentManager*) NativeMethods.Pin(new Internal.Session(this, events, p));
        }

        Internal.Session Session
        {
            get { return NativeMethods.Get<Internal.Session>(pTorrentMan_); }
        }

        public void EnableLogging(LogFlag f)
        {
            Session.Logging = f;
        }

        /// <summary>
        /// Bytes per second, 0 meaning unlimited.
        /// </summary>
        public void SetRateLimit(int downBytesPerSec, int upBytesPerSec)
        {
            Session.SetRateLimit(downBytesPerSec, upBytesPerSec);
        }

        /// <summary>
        /// Adds the torrent and registers it under its hash; null when the engine refuses it.
        /// </summary>
        public Torrent AddTorrent(string contentDir, string torrentFile, string httpSeedUrl, bool fastStart)
        {
            var job = Session.Add(contentDir, torrentFile, httpSeedUrl, fastStart);
            if (job == null)
                return null;
            // The job is pinned so its pointer stays valid until RemoveTorrent frees it.
            var t = new Torrent((Internal.ITorrent*) NativeMethods.Pin(job), this);
            lock (torrents_)
                torrents_[job.Hash] = new WeakReference(t);
            return t;
        }

        public TorrentStat GetStats(Torrent t)
        {
            return NativeMethods.Get<Internal.TorrentJob>(t.GetNativeHandle()).GetStats();
        }

        /// <summary>
        /// Stops the torrent and forgets it; its files stay on disk.
        /// </summary>
        public bool RemoveTorrent(Torrent t, bool force)
        {
            var job = NativeMethods.Get<Internal.TorrentJob>(t.GetNativeHandle());
            lock (torrents_)
            {
                WeakReference r;
                // The entry is removed only if it still points at t, so a later Torrent registered
                // under the same hash keeps its entry.
                if (torrents_.TryGetValue(job.Hash, out r) && r.Target == t)
                    torrents_.Remove(job.Hash);
            }
            // The job is stopped before its handle is freed; after this, t's handle must not be
            // used, including by GetStats.
            Session.Remove(job);
            NativeMethods.Free(t.GetNativeHandle());
            return true;
        }

        public void Pause()
        {
            Session.Pause();
        }

        public void Resume()
        {
            Session.Resume();
        }

        void Cleanup()
        {
            // A second call does nothing because of the null check; Session reads through
            // pTorrentMan_, so Close must come before Free.
            if (pTorrentMan_ != null)
            {
                Session.Close();
                NativeMethods.Free(pTorrentMan_);
                pTorrentMan_ = null;
            }
        }
    }

    public unsafe partial class TorrentGenerator
    {
        /// <summary>
        /// Writes a single-file .torrent for sourceFile, creating its folder; false on failure.
        /// </summary>
        public bool Generate(string sourceFile, string torrentFile)
        {
            return Internal.MetaInfo.Write(sourceFile, torrentFile, pTorrentGen_->pieceSize);
        }
    }
}
