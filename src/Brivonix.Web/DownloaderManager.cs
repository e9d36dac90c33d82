/*
 * Holds process-wide state for the web downloader. The static constructor applies
 * ServicePointManager defaults once. Alongside the retry and timeout settings it keeps
 * authentication realms, one open cache database per directory, and registered error handlers.
 * Authentication info learned from one response is stored so that later requests to the same
 * server, realm and scheme reuse it, and ClearCredentials drops all of it together with the proxy
 * credentials. Every cache call goes through OpenCacheDir, which yields null when no database can
 * be opened or created, so callers then skip caching. Auth error handlers are invoked from a
 * snapshot, and their exceptions are swallowed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Linq;
using System.Collections.Generic;
using Brivonix.Utils;

namespace Brivonix.Web
{
    /// <summary>
    /// DownloaderManager contains application wide state and helper functions that can be called from
    /// anywhere within the application.  It handles authentication between reloaded downloads.
    /// </summary>
    public static class DownloaderManager
    {
        /// <summary>
        /// Raised with the new value, and a null sender, only when AllowSeeding actually changes;
        /// TorrentsState subscribes to it.
        /// </summary>
        internal static event EventHandler<bool> AllowSeedingChanged;

        /// <summary>
        /// Guards only cacheSet_; auths_ and handlers_ are locked on themselves.
        /// </summary>
        private static object lock_ = new object();
        private static bool allowSeeding_ = true;
        private static List<AuthSettingsInfo> auths_ = new List<AuthSettingsInfo>();
        private static Dictionary<string, CacheDatabase> cacheSet_ = new Dictionary<string, CacheDatabase>();
        private static List<IDownloadErrorHandler> handlers_ = new List<IDownloadErrorHandler>();

        public static int ConnectionsPerHost
        {
            // Maps to the global ServicePointManager limit, so it applies process-wide to service
            // points created afterwards.
            get => ServicePointManager.DefaultConnectionLimit;
            set => ServicePointManager.DefaultConnectionLimit = value;
        }

        public static int MaxRetries { get; set; }

        public static int Timeout { get; set; }

        public static int SlowDownloadTrigger { get; set; }

        public static ICredentials ProxyCredentials { get; set; }
        
        public static string DefaultTempDir
        {
            get
            {
                // Resolves to a fixed subfolder under the user's temp path.
                return Path.Combine(Path.GetTempPath(), "gamesessions", "generic");
            }
        }

        public static bool AllowSeeding {
            get => allowSeeding_;
            set {
                bool oldval = allowSeeding_;
                allowSeeding_ = value;
                // Comparing with the old value keeps repeated assignments of the same value from
                // raising the event.
                if (oldval != value)
                {
                    AllowSeedingChanged?.Invoke(null, value);
                }
            }
        }

        /// <summary>
        /// Runs before the first use of any member; Init exists only to force this.
        /// </summary>
        static DownloaderManager()
        {
            // Defaults
            ServicePointManager.DefaultConnectionLimit = 4;
            ServicePointManager.MaxServicePointIdleTime = 1000; // ms
            ServicePointManager.DnsRefreshTimeout = 30000;      // ms
            try { ServicePointManager.EnableDnsRoundRobin = true; } catch (NotImplementedException) { } // Mono lacks it
            // TCP keep-alive is switched off for all connections.
            ServicePointManager.SetTcpKeepAlive(false, 0, 0);
            // Allows TLS 1.0, 1.1 and 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            MaxRetries = 3;
            Timeout = 30000;   // ms
            SlowDownloadTrigger = 10000; // ms
			// The field already defaults to true, so this assignment raises no event.
			AllowSeeding = true;
        }

        /// <summary>
        /// Simple way to make sure something runs the constructor so events can be registered.
        /// </summary>
        internal static void Init() { }

        /// <summary>
        /// Matches on server, realm and auth type. An unseen combination is added, and the new
        /// object becomes the shared record that later lookups return, so duplicates are never
        /// stored.
        /// </summary>
        internal static AuthSettingsInfo FindAuthInfo(WebResponse res)
        {
            var info = new AuthSettingsInfo(res);
            lock (auths_)
            {
                var i = auths_.Where(pInfo => pInfo.Server == info.Server &&
                                             pInfo.Realm == info.Realm &&
                                             pInfo.AuthType == info.AuthType).FirstOrDefault();
                if (i != null)
                {
                    return i;
                }
                else
                {
                    auths_.Add(info);
                    return info;
                }
            }
        }

        internal static AuthSettingsInfo FindAuthInfo(Uri uriPath, string authType)
        {
            var uri = uriPath.AbsoluteUri;
            lock (auths_)
            {
                foreach (var info in auths_)
                {
                    if (info.AuthType.Equals(authType, StringComparison.OrdinalIgnoreCase))
                    {
                        if (uri.StartsWith(info.UriPath.AbsoluteUri))
                        {
                            return info;
                        }
                    }
                }
            }

            return null;
        }

        public static void ClearCredentials()
        {
            lock (auths_)
            {
                auths_.Clear();
            }
            // Proxy credentials are cleared outside the lock.
            ProxyCredentials = null;
        }

        /// <summary>
        /// Returns null both when the cache directory is unusable and when it holds no entry for
        /// the request.
        /// </summary>
        internal static CacheInfo FindCacheInfo(string cacheDir, WebRequest req)
        {
            var db = OpenCacheDir(cacheDir);
            if (db == null)
            {
                return null;
            }

            return db.Find(req);
        }

        /// <summary>
        /// Reuses an existing entry or creates and initialises a new one. Both paths then update it
        /// and add it to the database under args.Url. Returns null when the directory is unusable.
        /// </summary>
        internal static CacheInfo CreateCacheInfo(string cacheDir, WebRequest req, WebResponse res, DownloadedArgs args)
        {
            var db = OpenCacheDir(cacheDir);
            if (db == null)
            {
                return null;
            }

            var info = db.Find(req);
            if (info == null)
            {
                info = new CacheInfo();
                info.CacheLocation = db.CacheLocation;
                info.Init(req, res, args);
            }
            
            info.Update(req, res, args);
            db.Add(info, args.Url);
            return info;
        }

        /// <summary>
        /// The first call for a directory loads its database, or creates and flushes a new one. A
        /// creation failure is logged and the null is not stored, so the next call tries again.
        /// </summary>
        private static CacheDatabase OpenCacheDir(string dir)
        {
            lock (lock_)
            { 
                CacheDatabase cacheDatabase;
                if (!cacheSet_.TryGetValue(dir, out cacheDatabase))
                {
                    cacheDatabase = CacheDatabase.LoadCacheInfo(dir);
                    if (cacheDatabase == null)
                    {
                        try
                        {
                            cacheDatabase = new CacheDatabase(dir);
                            cacheDatabase.FlushCacheInfo();
                        }
                        catch
                        {
                            Log.Add("Web: Cannot create cache file in " + dir);
                            cacheDatabase = null;
                        }
                    }

                    if (cacheDatabase != null)
                        cacheSet_.Add(dir, cacheDatabase);
                }
                return cacheDatabase;
            }
        }

        public static void SetMaximumCacheSize(string cacheDir, long sizeBytes)
        {
            var db = OpenCacheDir(cacheDir);
            if (db != null)
                db.SetMaxSize(sizeBytes);
        }

        internal static void TestCacheSize(string cacheDir)
        {
            var db = OpenCacheDir(cacheDir);
            if (db != null)
                db.CheckSpace();
        }

        /// <summary>
        /// Prefers the Content-Disposition filename and falls back to the URL. Path.GetFileName
        /// strips any directory part from the name the server supplies.
        /// </summary>
        public static string CalculateFilename(WebResponse resp)
        {
            // Use Content-Disposition to get filename, if not then 
            // get from the URL itself.
            string filename;
            if (resp.Headers["Content-Disposition"] != null)
            {
                var disp = resp.Headers["Content-Disposition"];
                try
                {
                    var content = new ContentDisposition(disp);
                    if (!String.IsNullOrEmpty(content.FileName))
                    {
                        string name = Path.GetFileName(content.FileName);
                        if (!String.IsNullOrEmpty(name))
                            return name;
                    }
                }
                catch (FormatException)
                {
                    // Bad server... try to parse it manually
                    if (disp.StartsWith("attachment", StringComparison.InvariantCulture))
                    {
                        // Skips "attachment; " (12 characters). For example, "attachment;
                        // filename=data.bin;" gives s1 "filename=data.bin;", s2 "data.bin;", and
                        // the result "data.bin".
                        string s1 = disp.Substring(12);
                        if (s1.StartsWith("filename=", StringComparison.InvariantCulture))
                        {
                            string s2 = s1.Substring(9);
                            if (s2.EndsWith(";", StringComparison.InvariantCulture))
                                s2 = s2.Remove(s2.Length - 1);
                            filename = Path.GetFileName(s2);
                            return filename;
                        }
                    }
                    else
                    {
                        // A header that does not start with "attachment" rethrows the
                        // FormatException.
                        throw;
                    }
                }
            }

            if (resp.ResponseUri.LocalPath == "/")
            {
                return "root";
            }
            // The last segment is unescaped and its trailing slash is kept as a directory marker.
            // For "/files/dir/" the segment "dir/" gives "dir" plus a separator.
            string segment = Uri.UnescapeDataString(resp.ResponseUri.Segments.Last());
            filename = Path.GetFileName(segment.TrimEnd('/', '\\'));
            if (segment.EndsWith("/", StringComparison.Ordinal) || segment.EndsWith("\\", StringComparison.Ordinal))
            {
                filename += Path.DirectorySeparatorChar;
            }

            // Handle case where we have a directory:
            string fullPath = Path.GetFullPath(filename);
            // A full path that ends in a separator equals its directory name plus one separator,
            // so "dir/" becomes "dir/index". A name like "a.txt" does not match and is kept.
            if (fullPath == Path.GetDirectoryName(fullPath) + Path.DirectorySeparatorChar) 
            {
                filename = Path.Combine(filename, "index");
            }

            return filename;
        }

        /// <summary>
        /// Handlers run from a copy taken under the lock, and exceptions they throw are ignored.
        /// Afterwards the process-wide proxy credentials are taken from whatever credential e.Realm
        /// holds.
        /// </summary>
        internal static void OnProxyAuthError(AuthErrorArgs e)
        {
            IDownloadErrorHandler[] list;
            lock (handlers_)
                list = handlers_.ToArray();
            foreach (var d in list)
            {
                try
                {
                    d.ProxyAuthError(e);
                }
                catch { }
            }
            ProxyCredentials = e.Realm.Credential;
        }

        /// <summary>
        /// Same snapshot-and-ignore pattern as the proxy case, but no shared credentials are
        /// updated.
        /// </summary>
        internal static void OnAuthError(AuthErrorArgs e)
        {
            IDownloadErrorHandler[] list;
            lock (handlers_)
                list = handlers_.ToArray();
            foreach (var d in list)
            {
                try
                {
                    d.AuthError(e);
                }
                catch { }
            }
        }

        public static void Register(IDownloadErrorHandler e)
        {
            lock (handlers_)
                handlers_.Add(e);
        }

        public static void Unregister(IDownloadErrorHandler e)
        {
            // Removes only the first occurrence of a handler registered more than once.
            lock (handlers_)
                handlers_.Remove(e);
        }
    }
}
