/*
 * Holds the cached variants of one URL and picks the one whose recorded headers match a request.
 * It is serialized inside the cache database. Every public method locks the item list, so
 * additions, lookups and removals from different threads do not interleave. Each lookup first
 * prunes entries with no header dependence when other variants exist, and deletes their files.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System;
using System.IO;

namespace Brivonix.Web
{
    [DataContract]
    public class CacheInfoList
    {
        [DataMember]
        private List<CacheInfo> items_;

        public CacheInfoList()
        {
            items_ = new List<CacheInfo>();
        }

        public bool Any()
        {
            lock (items_)
            {
                return items_.Any();
            }
        }

        /// <summary>
        /// Finds cache item for this request
        /// </summary>
        /// <param name="req">Request</param>
        public CacheInfo Find(WebRequest req)
        {
            lock (items_)
            {
                Check();

                if (items_.Count == 0)
                    return null;

                // A lone entry with no header dependence serves every request.
                if (items_.Count == 1)
                {
                    var ci = items_.First();
                    if (!ci.HasVary())
                        return ci;
                }

                // Returns the first entry whose recorded header values all equal the request's, or
                // null when none match. After Check, every entry reaching this loop has a non-null
                // Vary.
                foreach (var ci in items_)
                {
                    bool ok = true;
                    foreach (var vary in ci.Vary)
                    {
                        if (vary.Key == CacheInfo.QueryVaryEntry)
                            continue;

                        // Values compare as strings, so an absent request header matches only a
                        // recorded null.
                        if (vary.Value != req.Headers[vary.Key])
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok)
                        return ci;
                }
            }
            return null;
        }

        public void Add(CacheInfo info)
        {
            lock (items_)
            {
                items_.Add(info);
            }
        }

        /// <summary>
        /// After loading, this restores the CacheLocation that is not serialized and reattaches
        /// updateFunc to each entry's Modified event.
        /// </summary>
        public void SetupInfo(string loc, Action updateFunc)
        {
            lock (items_)
            {
                foreach (var i in items_)
                {
                    i.CacheLocation = loc;
                    i.Modified += (sender, args) => updateFunc();
                }
            }
        }

        /// <summary>
        /// The match on the relative path ignores case. The method returns right after removing so
        /// the list is not enumerated after it changes.
        /// </summary>
        public bool RemoveLocalFile(string filename)
        {
            lock (items_)
            {
                foreach (var i in items_)
                {
                    if (i.LocalFile.Equals(filename, StringComparison.CurrentCultureIgnoreCase))
                    {
                        items_.Remove(i);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs under the caller's lock. When there are two or more entries, any entry that depends
        /// on no header cannot be told apart from the others, so the entry and its file are
        /// dropped.
        /// </summary>
        private void Check()
        {
            // Delete cache items where the Vary headers are not present, as they are unusable.
            bool changed = false;
            List<CacheInfo> delItems = null;
            foreach (var i in items_)
            {
                if (items_.Count > 1 && !i.HasVary())
                {
                    if (delItems == null)
                        delItems = new List<CacheInfo>();
                    delItems.Add(i);
                    changed = true;
                }
            }
            if (delItems != null)
            {
                foreach (var i in delItems)
                {
                    try
                    {
                        string fullPath = Path.Combine(i.CacheLocation, i.LocalFile);
                        if (File.Exists(fullPath))
                            File.Delete(fullPath);
                    }
                    catch { } // ignore
                    items_.Remove(i);
                    // An entry with no Vary at all also removes any remaining entry that points at
                    // the same local file.
                    if (changed && i.Vary == null)
                        RemoveLocalFile(i.LocalFile);
                }
            }
        }
    }
}
