/*
 * Describes one cached copy of a URL: where its file sits relative to the cache directory, its
 * length, Last-Modified, ETag and expiry, and which request headers it depends on. Init fixes the
 * local path and records the query string and the response's Vary headers. When another variant
 * already holds the file, Init picks a name with a hash suffix. Update refreshes the validators,
 * expiry and length from each response and raises Modified, which the cache database uses to save
 * itself. CacheLocation is not persisted and has to be reassigned after loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Brivonix.Utils;

namespace Brivonix.Web
{
    [DataContract]
    public class CacheInfo
    {
        /// <summary>
        /// This is the Vary key that holds the query string. It is not a header, so header matching
        /// skips it, and HasVary ignores it when it is the only key.
        /// </summary>
        internal static readonly string QueryVaryEntry = "query";

        public event EventHandler Modified;

        [DataMember]
        public string LocalFile { get; private set; }

        [DataMember]
        public long ContentLength { get; internal set; }

        [DataMember]
        public DateTime LastModified { get; private set; }

        [DataMember]
        public DateTime Expires { get; private set; }

        [DataMember]
        public string Entity { get; private set; }

        [DataMember]
        public System.Collections.Generic.Dictionary<string, string> Vary { get; private set; }

        /// <summary>
        /// Absolute cache directory; LocalFile is relative to it.
        /// </summary>
        [IgnoreDataMember]
        public string CacheLocation { get; internal set; }

        public CacheInfo()
        {
        }

        /// <summary>
        /// The relative path and the collision check both depend on CacheLocation being set before
        /// this call.
        /// </summary>
        internal void Init(WebRequest req, WebResponse res, DownloadedArgs args)
        {
            LocalFile = Path.Combine(args.LocalDir, DownloaderManager.CalculateFilename(res));

            if (!string.IsNullOrEmpty(CacheLocation))
            {
                // With CacheLocation /cache and the file /cache/site/data.xml, the result is
                // site/data.xml; Substring(1) drops the leading separator.
                LocalFile = LocalFile.Replace(CacheLocation, "").Substring(1);
            }

            if (res != null)
            {
                // Look for a hash of all query fields
                var query = req.RequestUri.Query;
                if (!string.IsNullOrEmpty(query))
                {
                    if (Vary == null)
                    {
                        Vary = new System.Collections.Generic.Dictionary<string, string>();
                    }
                    Vary[QueryVaryEntry] = query;
                }

                // Look for Vary
                string varyField = res.Headers[HttpResponseHeader.Vary];
                if (!string.IsNullOrEmpty(varyField))
                {
                    // Vary: * means the response can depend on anything, so the entry is marked as
                    // already expired.
                    if (varyField == "*")
                    {
                        Expires = DateTime.MinValue;
                    }
                    else
                    {
                        if (Vary == null)
                        {
                            Vary = new System.Collections.Generic.Dictionary<string, string>();
                        }
                        foreach (var hd in varyField.Split(','))
                        {
                            var key = hd.Trim();
                            // Accept-Encoding is not recorded, so responses with different
                            // encodings count as the same variant.
                            if (key == "Accept-Encoding")
                                continue;
                            var req_hd = req.Headers[key];
                            // A header the request lacks is stored as null, which later matches
                            // only a request that also lacks it.
                            Vary.Add(key, req_hd);
                        }
                    }
                }

                // Once we have a vary entry, check we don't already have the file
                if (Vary != null && File.Exists(Path.Combine(CacheLocation, LocalFile)))
                {
                    var dir = Path.GetDirectoryName(LocalFile);
                    var name = Path.GetFileNameWithoutExtension(LocalFile);
                    var ext = Path.GetExtension(LocalFile);
                    string vary_hash = GetVaryHash();

                    // Starts with four hex digits and adds one each time until a name is free. For
                    // data.xml with hash 3F2A9C..., it tries data_3F2A.xml, then data_3F2A9.xml,
                    // and so on.
                    int vary_idx = 4;
                    while (true)
                    {
                        var cand_hash = vary_hash.Substring(0, vary_idx);
                        var cand_path = Path.Combine(CacheLocation, dir, name + "_" + cand_hash + ext);
                        if (!File.Exists(cand_path))
                        {
                            LocalFile = cand_path.Replace(CacheLocation, "").Substring(1); // +1 to remove the directory separator
                            break;
                        }
                        vary_idx += 1;
                    }

                }
            }

        }

        /// <summary>
        /// Refreshes the entry from a response, including a 304, and then raises Modified so the
        /// owner can save the change.
        /// </summary>
        public void Update(WebRequest req, WebResponse res, DownloadedArgs args)
        {
            var httpres = res as HttpWebResponse;
            if (httpres != null)
            {
                LastModified = httpres.LastModified;
            }

            var etagstr = res.Headers.Get("ETag");
            if (!string.IsNullOrEmpty(etagstr))
            {
                Entity = etagstr;
            }

            SetExpiry(res, args.DefaultAge);

            // For a 206, the full length is the part after the slash: Content-Range bytes
            // 0-499/1234 gives 1234. A * total leaves ContentLength unchanged, and a range not
            // starting with bytes returns before Modified is raised.
            if (httpres != null && httpres.StatusCode == HttpStatusCode.PartialContent)
            {
                string cr = res.Headers["Content-Range"];
                if (!cr.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
                    return;
                cr = cr.Substring(6);
                var str_cl = cr.Substring(cr.IndexOf('/') + 1);
                long cl = 0;
                if (long.TryParse(str_cl, out cl))
                    ContentLength = cl;
            }
            else if (httpres == null || httpres.StatusCode != HttpStatusCode.NotModified)
            {
                // Reached for non-HTTP responses and for HTTP statuses other than 206 and 304; a
                // 304 keeps the stored length.
                ContentLength = res.ContentLength;
            }

            if (Modified != null)
                Modified(this, null);
        }

        /// <summary>
        /// Precedence is Cache-Control no-cache, then Cache-Control max-age, then Expires (used
        /// only when there is no Cache-Control header), then defaultAge. DateTime.MinValue means
        /// the entry is already expired.
        /// </summary>
        private void SetExpiry(WebResponse res, int defaultAge)
        {
            DateTime? respDate = null;
            var dateField = res.Headers.Get("Date");
            {
                DateTime dt;
                if (!string.IsNullOrEmpty(dateField) && DateTime.TryParse(dateField, out dt))
                    respDate = dt;
            }

            var ccField = res.Headers.Get("Cache-Control");
            if (!string.IsNullOrEmpty(ccField))
            {
                if (ccField.Contains("no-cache"))
                {
                    Expires = DateTime.MinValue;
                    return;
                }
                else if (ccField.Contains("max-age="))
                {
                    // max-age is counted from the response Date; without a Date, Expires is left
                    // as it was.
                    if (!respDate.HasValue)
                        return;
                    // For public, max-age=3600 with Date 12:00, the digits up to the next comma
                    // parse to 3600, and Expires becomes 13:00.
                    int offset = ccField.IndexOf("max-age=") + "max-age=".Length;
                    int end = ccField.IndexOf(",", offset);
                    if (end < 0)
                        end = ccField.Length;
                    var secStr = ccField.Substring(offset, end - offset);
                    long sec = 0;
                    if (!long.TryParse(secStr, out sec))
                        return;
                    Expires = respDate.Value.AddSeconds(sec);
                    return;
                }
            }
            else
            {
                // An Expires value that cannot be parsed, such as 0, counts as already expired.
                var expField = res.Headers.Get("Expires");
                if (!string.IsNullOrEmpty(expField))
                {
                    DateTime dt;
                    if (DateTime.TryParse(expField, out dt))
                        Expires = dt;
                    else
                        Expires = DateTime.MinValue;
                    return;
                }
            }

            // Reached when Cache-Control has neither directive or when neither caching header is
            // present; a defaultAge of zero or less leaves Expires unchanged.
            if (defaultAge > 0 && respDate.HasValue)
            {
                Expires = respDate.Value.AddSeconds(defaultAge);
            }

            return;
        }

        /// <summary>
        /// Computes SHA-1 over every key and value, concatenated in dictionary order, as 40
        /// uppercase hex digits; only prefixes of it go into file names.
        /// </summary>
        private string GetVaryHash()
        {
            string all = "";
            foreach (var e in Vary)
                all += e.Key + e.Value;
            var bytes = Encoding.UTF8.GetBytes(all);
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder();
                foreach (var b in hash)
                    sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// True when the entry depends on at least one request header; an entry whose only Vary key
        /// is the query counts as having none.
        /// </summary>
        internal bool HasVary()
        {
            if (Vary == null || !Vary.Any())
                return false;
            if (Vary.Count == 1 && Vary.First().Key == QueryVaryEntry)
                return false;
            return true;
        }
    }
}
