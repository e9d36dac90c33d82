/*
 * Signs requests to Azure storage with the Shared Key scheme. AuthRequest stamps the date and
 * version headers and builds the string to sign from the method, a fixed list of standard headers,
 * the x-ms- headers and the canonical resource. It then writes an HMAC-SHA256 of that string as
 * the Authorization header. AppendValue supplies each standard header line, reading restricted
 * headers through the HttpWebRequest properties that set them. The request has to be fully
 * configured before the call, since any signed header changed afterwards no longer matches the
 * signature.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Brivonix.Web
{
    public static class Azure
    {
        /// <summary>
        /// isTable selects the shorter table-service form: only Content-MD5, Content-Type and Date
        /// are signed, and the x-ms- headers are left out of the string. x-ms-date is set first so
        /// that, for other requests, it falls inside the signed header block.
        /// </summary>
        public static void AuthRequest(string accountName, string accountKey, WebRequest req, bool isTable)
        {
            // http://msdn.microsoft.com/en-us/library/azure/dd179428.aspx

            req.Headers["x-ms-date"] = DateTime.UtcNow.ToString("r");
            req.Headers["x-ms-version"] = "2012-02-12";

            // Every AppendValue call adds a line even when the header is absent, so each value
            // keeps a fixed position in the string; a blob GET with no headers starts with GET
            // followed by a run of empty lines.
            var str = req.Method + "\n";
            if (!isTable)
            {
                AppendValue(ref str, req, "Content-Encoding");
                AppendValue(ref str, req, "Content-Language");
                AppendValue(ref str, req, "Content-Length");
            }
            AppendValue(ref str, req, "Content-MD5");
            AppendValue(ref str, req, "Content-Type");
            AppendValue(ref str, req, "Date");
            if (!isTable)
            {
                AppendValue(ref str, req, "If-Modified-Since");
                AppendValue(ref str, req, "If-Match");
                AppendValue(ref str, req, "If-None-Match");
                AppendValue(ref str, req, "If-Unmodified-Since");
                AppendValue(ref str, req, "Range");
                // Names are lowercased, sorted and de-duplicated, then each one is written as
                // name:value on its own line; the value lookup uses the lowercased name.
                var temp = new List<string>();
                foreach (var k in req.Headers.AllKeys)
                {
                    if (k.StartsWith("x-ms-"))
                    {
                        temp.Add(k.ToLowerInvariant());
                    }
                }
                temp.Sort();
                foreach (var k in temp.Distinct())
                {
                    str += k + ":" + req.Headers[k] + "\n";
                }
            }

            // The canonical resource is the account, then the path, then one line per query
            // parameter as lowercased, unescaped name:value in sorted order. For example,
            // /mycontainer?restype=container&comp=list under account acct gives /acct/mycontainer,
            // then comp:list, then restype:container.
            var resStr = "/" + accountName + req.RequestUri.AbsolutePath;

            var queryCol = System.Web.HttpUtility.ParseQueryString(req.RequestUri.Query);
            var extras = new List<string>();
            foreach (var k in queryCol.AllKeys)
            {
                var kd = k.ToLowerInvariant();
                kd = System.Uri.UnescapeDataString(kd);
                var val = System.Uri.UnescapeDataString(queryCol[kd]);
                extras.Add(kd + ":" + val);
            }
            extras.Sort();
            foreach (var e in extras)
            {
                resStr += "\n" + e;
            }

            str += resStr;
            var bytes = Encoding.UTF8.GetBytes(str);
            // The account key is base64 and is decoded to the raw HMAC key; a key that is not
            // valid base64 throws here, before Authorization is set.
            var hmac = new HMACSHA256(Convert.FromBase64String(accountKey));

            var sig = hmac.ComputeHash(bytes);
            req.Headers["Authorization"] = "SharedKey " + accountName + ":" + Convert.ToBase64String(sig);
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/azure/dd179428.aspx
        /// </summary>
        private static void AppendValue(ref string txt, WebRequest req, string header)
        {
            // Restricted headers are read through the typed HttpWebRequest properties. Other
            // headers, and every header of a request that is not an HttpWebRequest, come from the
            // Headers collection. A restricted name matched by none of the branches adds only the
            // newline.
            var hreq = req as HttpWebRequest;
            if (hreq != null && WebHeaderCollection.IsRestricted(header))
            {
                if (header == "Accept")
                {
                    if (!string.IsNullOrEmpty(hreq.Accept))
                    {
                        txt += hreq.Accept;
                    }
                }
                else if (header == "Connection")
                {
                    if (!string.IsNullOrEmpty(hreq.Connection))
                    {
                        txt += hreq.Connection;
                    }
                }
                else if (header == "Content-Length")
                {
                    // A ContentLength of zero, or the unset value -1, adds nothing and leaves an
                    // empty line.
                    if (hreq.ContentLength > 0)
                    {
                        txt += hreq.ContentLength;
                    }
                }
                else if (header == "Content-Type")
                {
                    if (!string.IsNullOrEmpty(hreq.ContentType))
                    {
                        txt += hreq.ContentType;
                    }
                }
                else if (header == "Expect")
                {
                    if (!string.IsNullOrEmpty(hreq.Expect))
                    {
                        txt += hreq.Expect;
                    }
                }
                else if (header == "Date")
                {
                    // DateTime.MinValue marks an unset Date; a set value is converted to UTC and
                    // written in RFC 1123 form, the same format used for x-ms-date.
                    if (hreq.Date != DateTime.MinValue)
                    {
                        txt += hreq.Date.ToUniversalTime().ToString("r");
                    }
                }
                else if (header == "Host")
                {
                    if (!string.IsNullOrEmpty(hreq.Host))
                    {
                        txt += hreq.Host;
                    }
                }
                else if (header == "If-Modified-Since")
                {
                    if (hreq.Headers["If-Modified-Since"] != null) // Mono reads an unset one as now
                    {
                        txt += hreq.IfModifiedSince.ToUniversalTime().ToString("r");
                    }
                }
                else if (header == "Range")
                {
                    // Range is read from the Headers collection even though it is a restricted
                    // header.
                    if (req.Headers.AllKeys.Contains(header))
                    {
                        txt += req.Headers[header];
                    }
                }
                else if (header == "Referer")
                {
                    if (!string.IsNullOrEmpty(hreq.Referer))
                    {
                        txt += hreq.Referer;
                    }
                }
                else if (header == "Transfer-Encoding")
                {
                    if (!string.IsNullOrEmpty(hreq.TransferEncoding))
                    {
                        txt += hreq.TransferEncoding;
                    }
                }
                else if (header == "User-Agent")
                {
                    if (!string.IsNullOrEmpty(hreq.UserAgent))
                    {
                        txt += hreq.UserAgent;
                    }
                }
            }
            else if (req.Headers.AllKeys.Contains(header))
            {
                txt += req.Headers[header];
            }
            // Ends the line whether or not a value was written.
            txt += "\n";
        }
    }
}
