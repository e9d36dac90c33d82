/*
 * Keeps the on-disk index of cached downloads, a map from absolute URI to the list of cached
 * variants, saved as binary XML in cache.db inside the cache directory. LoadCacheInfo restores the
 * index and rewires each entry's Modified event to FlushCacheInfo; Add wires new entries the same
 * way, so any entry update rewrites the whole file. Once SetMaxSize has been called, each flush
 * first deletes the least recently accessed files until the directory fits. Reads and writes of
 * the map lock the CachedItems dictionary, and nested locking works because Monitor locks are
 * reentrant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Brivonix.Utils;

namespace Brivonix.Web
{
    [DataContract]
    public class CacheDatabase
    {
        /// <summary>
        /// Still created and written by the serializer; lookups use CachedItems.
        /// </summary>
        [Obsolete]
        [DataMember]
        private Dictionary<string, CacheInfo> Cache { get; set; }

        [DataMember]
        private Dictionary<string, CacheInfoList> CachedItems { get; set; }

        /// <summary>
        /// This is the directory holding cache.db, the cacheDir given to the constructor or loader;
        /// entries store their file paths relative to it.
        /// </summary>
        [IgnoreDataMember]
        public string CacheLocation { get { return Path.GetDirectoryName(cacheLocation_); } }

        private Brivonix.Utils.FileSystem fs_;
        private string cacheLocation_;
        /// <summary>
        /// Null means no size limit, and both space checks are skipped.
        /// </summary>
        private long? maxSize_;

        public CacheDatabase(string cacheDir)
        {
            fs_ = new Brivonix.Utils.FileSystem(cacheDir);
            cacheLocation_ = Path.Combine(cacheDir, "cache.db");
            Cache = new Dictionary<string, CacheInfo>();
            CachedItems = new Dictionary<string, CacheInfoList>();
        }

        public void SetMaxSize(long sizeBytes)
        {
            maxSize_ = sizeBytes;
        }

        public static CacheDatabase LoadCacheInfo(string cacheDir)
        {
            // Returns null when cache.db is missing or unreadable. The error is only logged, so
            // callers must handle a null result.
            var serializer = new DataContractSerializer(typeof(CacheDatabase));
            CacheDatabase db = null;
            string cache_location = Path.Combine(cacheDir, "cache.db");
            try
            {
                using (var fileStream = File.Open(cache_location, FileMode.Open, FileAccess.Read))
                using (var reader = XmlDictionaryReader.CreateBinaryReader(fileStream, XmlDictionaryReaderQuotas.Max))
                {
                    db = serializer.ReadObject(reader) as CacheDatabase;
                    // fs_ and cacheLocation_ are not data members, so deserialization leaves them
                    // unset and they are restored here. maxSize_ also comes back null, so
                    // SetMaxSize has to be called again after loading.
                    db.fs_ = new Brivonix.Utils.FileSystem(cacheDir);
                    db.cacheLocation_ = cache_location;
                }
                // Data saved without CachedItems deserializes it as null.
                if (db.CachedItems == null)
                    db.CachedItems = new Dictionary<string,CacheInfoList>();

                foreach (var list in db.CachedItems.Values)
                {
                    // CacheLocation and the Modified handlers are not serialized, so each entry
                    // gets them again here; without this step, updates to loaded entries would
                    // never be saved.
                    list.SetupInfo(db.CacheLocation, db.FlushCacheInfo);
                }
            }
            catch (Exception e)
            {
                Log.Add(e);
            }
            return db;
        }

        public void FlushCacheInfo()
        {
            lock (CachedItems)
            {
                // Trimming runs before writing, so entries whose files were deleted are left out
                // of the saved index.
                if (maxSize_.HasValue)
                    CheckSpaceAux();

                var serializer = new DataContractSerializer(this.GetType());
                var dir = Path.GetDirectoryName(cacheLocation_);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // FileMode.Create truncates the file, so each flush replaces it with the current
                // state.
                using (var fileStream = File.Open(cacheLocation_, FileMode.Create, FileAccess.Write))
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(fileStream))
                {
                    serializer.WriteObject(writer, this);
                }
            }
        }

        public void CheckSpace()
        {
            if (maxSize_.HasValue)
            {
                lock (CachedItems)
                {
                    // The index is saved only when trimming removed an entry. FlushCacheInfo runs
                    // CheckSpaceAux again, which deletes nothing more once the directory fits.
                    if (CheckSpaceAux())
                        FlushCacheInfo();
                }
            }
        }

        /// <summary>
        /// Deletes the least recently accessed files one at a time until the directory fits
        /// maxSize_; returns whether any deletion matched an entry.
        /// </summary>
        private bool CheckSpaceAux()
        {
            bool changed = false;
            var ds = fs_.DirSpace(".");
            IEnumerable<FileSystemInfo> spaces = null;
            // Each pass deletes at most one file and then measures again; the loop ends when the
            // size fits or a pass frees nothing. With a 100 MB limit and 120 MB in use, removing a
            // 15 MB oldest file leaves 105 MB, and a second pass removes the next oldest.
            while (ds > maxSize_.Value)
            {
                // The ordered query is built once. Later passes can still see files deleted
                // earlier, which the Refresh and Exists check skip.
                if (spaces == null)
                    spaces = fs_.GetFileInfos().OrderBy(i => i.LastAccessTime);
                foreach (var si in spaces)
                {
                    // cache.db and .tmp files are never deleted here.
                    if (!(si.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                        || si.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)))
                    {
                        si.Refresh();
                        if (si.Exists)
                        {
                            // A failed delete falls through to the next oldest file in the same
                            // pass.
                            try
                            {
                                string fullpath = si.FullName;
                                File.Delete(fullpath);
                                // Turns the full path into a path relative to the cache directory,
                                // the form in which LocalFile is stored.
                                string loc = fullpath.Replace(CacheLocation + Path.DirectorySeparatorChar, ""); 
                                foreach (var item in this.CachedItems)
                                {
                                    if (item.Value.RemoveLocalFile(loc))
                                    {
                                        changed = true;
                                        // Breaking straight after the change avoids enumerating
                                        // the dictionary after it is modified. A list left with no
                                        // variants is removed along with its URI key.
                                        if(item.Value.Any())
                                            break;

                                        this.CachedItems.Remove(item.Key);
                                        break;
                                    }
                                }
                                Log.Add("Web: Removing " + fullpath + " from the cache");
                                // Stops after one deletion so the directory size is measured again
                                // before another file is chosen.
                                break;
                            }
                            catch { }
                        }
                    }
                }
                long newds = fs_.DirSpace(".");
                if (newds == ds)
                    break;
                ds = newds;
            }
            return changed;
        }

        /// <summary>
        /// The lookup key is the full absolute URI, query included; CacheInfoList.Find chooses
        /// among the variants of that URI.
        /// </summary>
        public CacheInfo Find(System.Net.WebRequest req)
        {
            lock (CachedItems)
            {
                CacheInfoList list = null;
                if (CachedItems.TryGetValue(req.RequestUri.AbsoluteUri, out list))
                    return list.Find(req);
                return null;
            }
        }

        public void Add(CacheInfo info, Uri entry)
        {
            lock (CachedItems)
            {
                info.CacheLocation = CacheLocation;
                // Every later update of the entry rewrites cache.db through FlushCacheInfo.
                info.Modified += (sender, args) => FlushCacheInfo();

                CacheInfoList list = null;
                if (!CachedItems.TryGetValue(entry.AbsoluteUri, out list))
                {
                    list = new CacheInfoList();
                    CachedItems.Add(entry.AbsoluteUri, list);
                }
                list.Add(info);
                // The new entry is saved at once, and this flush may also trim the cache.
                FlushCacheInfo();
            }
        }
    }

}
