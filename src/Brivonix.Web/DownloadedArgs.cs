/*
 * Carries the outcome of a download: source URL, local directory and file, response, validators,
 * length, stream and status code. SetResponse fills the validators from a live HTTP response or,
 * when there is none, from the cache entry. It also derives the local file name from the cache
 * entry or the response. ForceFilename overrides that path, and CopyTo passes the location and
 * response to another instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Brivonix.Web
{
    /// <summary>Event recording from downloading process</summary>
    public class DownloadedArgs : EventArgs
    {
        public Uri Url { get; internal set; }

        public string LocationInfo
        {
            get
            {
                if (this.Url == null) return null;
                var segs = this.Url.Segments;
                int count = segs.Count();
                if (segs.Count() < 2) return this.Url.AbsolutePath;
                return segs[count - 2] + segs[count - 1];
            }
        }

        /// <summary>Get/set dir of output</summary>
        public string LocalDir { get; internal set; }

        /// <summary>Get output file</summary>
        public string LocalFile { get; private set; }

        public DateTime? LastModified { get; private set; }
        public long ContentLength { get; internal set; }
        public string ETag { get; private set; }
        public Stream Stream { get; internal set; }
        public WebResponse Response { get; internal set; }
        public HttpStatusCode? ResultCode { get; internal set; }
        public int DefaultAge { get; internal set; }

        /// <summary>
        /// A null resp means the data is served from the cache, and cacheInfo must then be
        /// non-null.
        /// </summary>
        internal void SetResponse(HttpWebResponse resp, CacheInfo cacheInfo)
        {
            if (resp != null)
            {
                Response = resp;
                ContentLength = resp.ContentLength;
                LastModified = resp.LastModified;
                ETag = resp.Headers["ETag"];
            }
            else
            {
                ContentLength = cacheInfo.ContentLength;
                LastModified = cacheInfo.LastModified;
                ETag = cacheInfo.Entity;
            }

            if (!string.IsNullOrEmpty(LocalDir))
            {
                if (cacheInfo != null)
                {
                    // Only the cached entry's file name is used, placed under LocalDir; an empty
                    // LocalDir leaves LocalFile unset.
                    LocalFile = Path.Combine(LocalDir, Path.GetFileName(cacheInfo.LocalFile));
                }
                else
                {
                    LocalFile = Path.Combine(LocalDir, DownloaderManager.CalculateFilename(resp));
                }
            }
        }

        internal void ForceFilename(string path)
        {
            // An empty path clears LocalFile; any other path is made absolute, with relative paths
            // resolved against the current directory.
            if (string.IsNullOrEmpty(path))
            {
                LocalFile = null;
            }
            else
            {
                LocalFile = Path.GetFullPath(path);
            }
        }

        internal void SetFromTorrent(Brivonix.Torrent.Torrent t)
        {
            ContentLength = t.GetTotalSize();
        }

        /// <summary>
        /// Copies the location, URL and response only; length, validators, stream, status code and
        /// DefaultAge keep their values on the target.
        /// </summary>
        public void CopyTo(DownloadedArgs args)
        {
            args.LocalDir = LocalDir;
            args.LocalFile = LocalFile;
            args.Url = Url;
            args.Response = Response;
        }
    }
}
