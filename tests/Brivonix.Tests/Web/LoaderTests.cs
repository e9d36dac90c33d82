/*
 * Tests the loaders and groups built on Downloader. Loader and CachedLoader each read an XML
 * document into a data-contract type, and the cached one reaches the server once. Fallback moves
 * to a second source after a 404, and DownloadGroup totals bytes and holds back a download added
 * while it is paused. The last test checks Azure Shared Key signing: the server rebuilds the
 * string to sign on its own and answers 403 on any mismatch, so a pass means both sides built
 * identical strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Brivonix.Web;
using Xunit;
using static Brivonix.Tests.Web.LoopbackHttp;

namespace Brivonix.Tests.Web
{
    /// <summary>
    /// The empty namespace lets a plain &lt;Doc&gt;&lt;Name&gt; element deserialize into this type.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Doc
    {
        [DataMember] public string Name;
    }

    [Collection("Web")]
    public class LoaderTests
    {
        [Fact]
        public void LoaderAndCachedLoaderReadADataContractDocument()
        {
            var xml = Encoding.UTF8.GetBytes("<Doc><Name>seven</Name></Doc>");
            using (var http = new LoopbackHttp(r => Ok(xml, "Expires: " + DateTime.UtcNow.AddHours(1).ToString("r") + "\r\n")))
            {
                Assert.Equal("seven", new Loader<Doc>(() => WebRequest.Create(http.Url + "doc.xml")).Load().Name);
                // Loader asks for XML through the Accept header.
                Assert.Equal("application/xml", http.Requests("/doc.xml")[0].Headers["Accept"]);

                // A unique stem under the default temp folder keeps this cache apart from other
                // runs; finally deletes it because it lies outside the Web tests' root.
                var stem = "bwt-" + Guid.NewGuid().ToString("N");
                try
                {
                    for (int i = 0; i < 2; i++)
                        Assert.Equal("seven", new CachedLoader<Doc>(() => WebRequest.Create(http.Url + "cached.xml"), stem).Load().Name);
                    // The reply expires an hour ahead, so the second load is served from the
                    // cache.
                    Assert.Single(http.Requests("/cached.xml"));
                }
                finally
                {
                    Directory.Delete(Path.Combine(DownloaderManager.DefaultTempDir, stem), true);
                }
            }
        }

        [Fact]
        public void FallbackMovesToItsSecondSource()
        {
            using (var http = new LoopbackHttp(r => r.Path == "/second/f.bin" ? Ok(new byte[] { 7 }) : new Reply { Code = 404 }))
            {
                var dir = NewDir();
                var f = new Fallback();
                foreach (var src in new[] { "first/f.bin", "second/f.bin" })
                {
                    var d = new Downloader(() => WebRequest.Create(http.Url + src), DownloaderOptions.None);
                    d.SetDownloadDir(dir);
                    f.Add(d);
                }
                var r = f.Run().Result;
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(r.LocalFile));
                // The first source is tried once, and its 404 moves Fallback to the next source
                // without a retry.
                Assert.Single(http.Requests("/first/f.bin"));
            }
        }

        [Fact]
        public void DownloadGroupTotalsBytesAndHoldsDownloadsWhilePaused()
        {
            using (var http = new LoopbackHttp(r => Ok(Bytes(r.Path == "/a" ? 1000 : 3000))))
            {
                var dir = NewDir();
                Func<string, Downloader> dl = p =>
                {
                    var d = new Downloader(() => WebRequest.Create(http.Url + p), DownloaderOptions.None);
                    d.SetDownloadDir(dir);
                    return d;
                };
                // The collection initializer calls Add for each downloader.
                var g = new DownloadGroup { dl("a"), dl("b") };
                System.Threading.Tasks.Task.WaitAll(g.Select(d => d.Run()).ToArray());
                // 1000 bytes from /a plus 3000 from /b.
                Assert.Equal(4000, g.BytesRead);

                // A download added to a paused group must not start: the server sees no request
                // for /c until Resume.
                g.Pause();
                var late = dl("c");
                g.Add(late);
                var t = late.Run();
                Thread.Sleep(300);
                Assert.False(t.IsCompleted);
                Assert.Empty(http.Requests("/c"));
                g.Resume();
                Assert.Equal(HttpStatusCode.OK, t.Result.ResultCode);
                Assert.False(g.IsPaused);
                // fetched once, though paused before it started
                Assert.Single(http.Requests("/c"));
                // The earlier 4000 plus 3000 for /c makes 7000.
                Assert.Equal(7000, g.BytesRead);

                // Once the last progress is over 30 seconds old, the rate is 0.
                Thread.Sleep(30500);
                Assert.Equal(0, g.DataRate);
            }
        }

        /// <summary>The server rebuilds the Shared Key string to sign and checks the signature.</summary>
        [Fact]
        public void AzureAuthRequestSignsWithTheSharedKey()
        {
            var key = Bytes(32);
            // Rebuilds the Shared Key string: the method, then eleven standard headers one per
            // line (a missing header gives an empty line, because string.Join turns null into
            // empty), then the x-ms- headers sorted by name as name:value lines, then the account,
            // the path and the comp parameter.
            Func<LoopbackHttp.Request, Reply> check = r =>
            {
                var h = r.Headers;
                var s = r.Method + "\n" + string.Join("\n", new[] { "Content-Encoding", "Content-Language", "Content-Length", "Content-MD5",
                    "Content-Type", "Date", "If-Modified-Since", "If-Match", "If-None-Match", "If-Unmodified-Since", "Range" }.Select(n => h[n])) + "\n";
                s += string.Concat(h.AllKeys.Where(k => k.StartsWith("x-ms-")).OrderBy(k => k).Select(k => k + ":" + h[k] + "\n"));
                // The query string is cut from the path, and its comp value is added as a separate
                // name:value line, matching the comp=list URL below.
                s += "/acct" + r.Path.Split('?')[0] + "\ncomp:list";
                var sig = Convert.ToBase64String(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(s)));
                return h["Authorization"] == "SharedKey acct:" + sig ? Ok(new byte[] { 1 }) : new Reply { Code = 403 };
            };
            using (var http = new LoopbackHttp(check))
            {
                var d = new Downloader(() => WebRequest.Create(http.Url + "queue/items?comp=list"), DownloaderOptions.None);
                d.SetDownloadDir(NewDir());
                // The finalisation hook signs each request with the same key in base64 just before
                // it is sent.
                d.SetRequestFinalisation(req => Azure.AuthRequest("acct", Convert.ToBase64String(key), req, false));
                Assert.Equal(HttpStatusCode.OK, d.Run().Result.ResultCode);
            }
        }
    }
}
