/*
 * Keeps a lock-guarded list of Torrent objects and starts seeding for .torrent files found on
 * disk. SeedAsync walks a directory tree on a worker task and hands each file to SeedFile.
 * SeedFile works out the file's folder relative to the base directory, creates and registers a
 * Torrent, then calls Run on it. Enumeration works on a snapshot taken under the lock, and Clear
 * or Dispose disposes every held torrent before emptying the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brivonix.Utils;

namespace Brivonix.Web
{
    public sealed class Torrents : IDisposable, IEnumerable<Torrent>
    {
        List<Torrent> torrents_;
        object locker_ = new object();

        public Torrents()
        {
            torrents_ = new List<Torrent>();
        }

        public Task<bool> SeedAsync(string dir, CancellationToken c)
        {

            return Task.Run(() =>
            {
                // EnumerateFiles is lazy, so the tree is walked during the loop, and files.Any()
                // at the end enumerates the directory again.
                var files = Directory.EnumerateFiles(dir, "*.torrent", SearchOption.AllDirectories);
                foreach (var torrent in files)
                {
                    this.SeedFile(torrent, dir);
                    // Cancellation is checked only after each file is seeded, so a file that was
                    // already started is still registered and running.
                    if (c.IsCancellationRequested)
                    {
                        c.ThrowIfCancellationRequested();
                        
                    }
                }
                return files.Any();
            }, c);
        }

        public bool SeedFile(string torrentFile, string baseDir)
        {
            if (File.Exists(torrentFile))
            {
                // Example: a torrent in /data/a/b with baseDir /data leaves /a/b after the
                // Replace, and the leading separator is removed below to give a/b.
                string relativeCollectionDir = Path.GetDirectoryName(Path.GetFullPath(torrentFile)).Replace(Path.GetFullPath(baseDir), "");
                if (!string.IsNullOrEmpty(relativeCollectionDir)) {
                    if (relativeCollectionDir[0] == Path.DirectorySeparatorChar) {
                        relativeCollectionDir = relativeCollectionDir.Remove(0, 1);
                    }
                }

                var torrent = new Torrent(() => WebRequest.Create(torrentFile), baseDir, relativeCollectionDir);
                lock (locker_)
                {
                    torrents_.Add(torrent);
                }
                torrent.Run();
                return true;
            }
            return false;
        }

        public void Add(Torrent t)
        {
            lock (locker_)
            {
                torrents_.Add(t);
            }
        }

        public void RemoveAt(int index)
        {
            lock (locker_)
            {
                torrents_.RemoveAt(index);
            }
        }

        public void Remove(Torrent t)
        {
            lock (locker_)
            {
                torrents_.Remove(t);
            }
        }

        public void Clear()
        {
            lock (locker_)
            {
                foreach (var t in torrents_)
                {
                    t.Dispose();
                }
                torrents_.Clear();
            }
        }

        public void Dispose()
        {
            this.Clear();
        }


        public System.Collections.Generic.IEnumerator<Torrent> GetEnumerator()
        {
            List<Torrent> copy = null;
            lock (locker_)
            {
                copy = torrents_.ToList();
            }
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
