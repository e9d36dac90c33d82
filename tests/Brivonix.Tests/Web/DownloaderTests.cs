/*
 * Drives Downloader against a loopback HTTP server. It checks saving into a folder, cache hits and
 * revalidation, cancelling and restarting from a partial file with a Range request, pause and
 * resume, Vary-separated cache entries, the cache size cap, authentication retries and status
 * handling. Each test takes a fresh folder from NewDir and counts the server's recorded requests
 * to tell a cache hit from a network fetch. Tests that need one cache entry across runs create new
 * downloaders over the same directory through Cached.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brivonix.Web;
using Xunit;
using static Brivonix.Tests.Web.LoopbackHttp;

namespace Brivonix.Tests.Web
{
    /// <summary>
    /// The Web collection runs these tests one at a time, and its fixture deletes the shared
    /// temporary root after them.
    /// </summary>
    [Collection("Web")]
    public class DownloaderTests
    {
        /// <summary>
        /// Expires headers in RFC 1123 form, one hour ahead and one hour behind, computed once when
        /// the class loads: Future keeps a cached reply fresh, and Past makes it stale at once.
        /// </summary>
        static readonly string Future = "Expires: " + DateTime.UtcNow.AddHours(1).ToString("r") + "\r\n";
        static readonly string Past = "Expires: " + DateTime.UtcNow.AddHours(-1).ToString("r") + "\r\n";

        /// <summary>
        /// A new WebRequest is created each time the factory is called. lang adds an X-Lang header,
        /// which the Vary test uses to tell cache entries apart.
        /// </summary>
        static Downloader Cached(string url, string cacheDir, DownloaderOptions opts = DownloaderOptions.UseCache, string lang = null)
        {
            var d = new Downloader(() =>
            {
                var r = WebRequest.Create(url);
                if (lang != null) r.Headers["X-Lang"] = lang;
                return r;
            }, opts);
            // Cache files go under cacheDir/stem, which is where the restart test looks for its
            // partial file.
            d.SetCacheDir(cacheDir, "stem");
            return d;
        }

        [Fact]
        public void DownloadsToFolderWithProgress()
        {
            var data = Bytes(100000);
            // Every path except /empty gets the same 100000 bytes.
            using (var http = new LoopbackHttp(r => Ok(r.Path == "/empty" ? new byte[0] : data)))
            {
                var dir = NewDir();
                long sum = 0;
                var d = new Downloader(() => WebRequest.Create(http.Url + "files/a.bin"), DownloaderOptions.None);
                d.SetDownloadDir(dir);
                // Interlocked keeps the sum exact if progress is raised on more than one thread;
                // the total must equal the body length.
                d.Progress += (s, e) => Interlocked.Add(ref sum, e.ByteCount);
                var r = d.Run().Result;
                Assert.Equal(HttpStatusCode.OK, r.ResultCode);
                Assert.Equal(Path.Combine(dir, "a.bin"), r.LocalFile);
                Assert.Equal(data, File.ReadAllBytes(r.LocalFile));
                Assert.Equal(data.Length, sum);

                // A URL naming a folder is saved as "index" inside that folder, under dir.
                d = new Downloader(() => WebRequest.Create(http.Url + "files/docs/"), DownloaderOptions.None);
                d.SetDownloadDir(dir);
                Assert.Equal(Path.Combine(dir, "docs", "index"), d.Run().Result.LocalFile);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "docs", "index")));

                // An empty body gives an empty file.
                d = new Downloader(() => WebRequest.Create(http.Url + "empty"), DownloaderOptions.None);
                d.SetDownloadDir(dir);
                Assert.Empty(File.ReadAllBytes(d.Run().Result.LocalFile));
            }
        }

        [Fact]
        public void CacheServesBeforeExpiresAndRevalidatesAfter()
        {
            var data = Bytes(3000);
            // /fresh gets ETag "f" and an expiry an hour ahead. Any other path answers 304 when
            // the client sends If-None-Match "s", and otherwise sends the full body with ETag "s"
            // and an expiry already past.
            using (var http = new LoopbackHttp(r => r.Path == "/fresh" ? Ok(data, "ETag: \"f\"\r\n" + Future)
                : r.Headers["If-None-Match"] == "\"s\"" ? new Reply { Code = 304, Headers = "ETag: \"s\"\r\n" }
                : Ok(data, "ETag: \"s\"\r\n" + Past)))
            {
                var dir = NewDir();
                // The first run fills the cache, and the second is served from it as NotModified
                // without a second request to /fresh.
                Assert.Equal(HttpStatusCode.OK, Cached(http.Url + "fresh", dir).Run().Result.ResultCode);
                var hit = Cached(http.Url + "fresh", dir).Run().Result;
                Assert.Equal(HttpStatusCode.NotModified, hit.ResultCode);
                Assert.Equal(data, File.ReadAllBytes(hit.LocalFile));
                Assert.Single(http.Requests("/fresh"));

                // This entry is stale at once, so each later run sends a conditional request and
                // gets 304: one fetch plus two revalidations makes three requests.
                Assert.Equal(HttpStatusCode.OK, Cached(http.Url + "stale", dir).Run().Result.ResultCode);
                for (int i = 0; i < 2; i++)
                {
                    var r = Cached(http.Url + "stale", dir).Run().Result;
                    Assert.Equal(HttpStatusCode.NotModified, r.ResultCode);
                    // On a 304 the result still reports the length of the cached body.
                    Assert.Equal(data.Length, r.ContentLength);
                    Assert.Equal(data, File.ReadAllBytes(r.LocalFile));
                }
                Assert.Equal(3, http.Requests("/stale").Count);
            }
        }

        [Fact]
        public void CancelThenRestartFromPartialTmpWithRangeThenPauseAndResume()
        {
            var data = Bytes(160 * 1024);
            // A 10 ms pause before each 4096-byte chunk stretches the 160 KiB body (40 chunks,
            // about 400 ms), so cancel and pause land mid-transfer.
            using (var http = new LoopbackHttp(r => Ranged(r, data, "ETag: \"r\"\r\n", 10)))
            {
                var dir = NewDir();
                var started = new ManualResetEventSlim();
                var d = Cached(http.Url + "big.bin", dir);
                d.Progress += (s, e) => started.Set();
                var t = d.Run();
                Assert.True(started.Wait(5000));
                d.Cancel();
                Assert.Throws<AggregateException>(() => t.Wait());
                Assert.True(t.IsCanceled);
                // The partial body stays in a .tmp file named after the URL's file with its dot
                // replaced: big.bin becomes big_bin.tmp.
                long part = new FileInfo(Path.Combine(dir, "stem", "big_bin.tmp")).Length;
                Assert.InRange(part, 1, data.Length - 1);

                started.Reset();
                // A new downloader over the same cache folder picks up the partial file.
                d = Cached(http.Url + "big.bin", dir);
                d.Progress += (s, e) => started.Set();
                t = d.Run();
                Assert.True(started.Wait(5000));
                d.Pause();
                Thread.Sleep(300);
                // After 300 ms the paused transfer must still be unfinished.
                Assert.False(t.IsCompleted);
                d.Resume();
                Assert.Equal(data, File.ReadAllBytes(t.Result.LocalFile));
                var reqs = http.Requests("/big.bin");
                // The three requests are the cancelled full fetch, then one asking for bytes part
                // through 163839 (160 × 1024 − 1), then a third that is also ranged.
                Assert.Equal(3, reqs.Count);
                Assert.Equal("bytes=" + part + "-" + (data.Length - 1), reqs[1].Headers["Range"]);
                Assert.NotNull(reqs[2].Headers["Range"]);
            }
        }

        [Fact]
        public void VaryEntriesAreKeptApart()
        {
            // Vary: X-Lang keys cache entries by that header, so of the four runs a, b, a, b only
            // the first two reach the server.
            using (var http = new LoopbackHttp(r => Ok(Encoding.ASCII.GetBytes("lang " + r.Headers["X-Lang"]), "Vary: X-Lang\r\n" + Future)))
            {
                var dir = NewDir();
                foreach (var lang in new[] { "a", "b", "a", "b" })
                {
                    var r = Cached(http.Url + "page.txt", dir, lang: lang).Run().Result;
                    Assert.Equal("lang " + lang, File.ReadAllText(r.LocalFile));
                }
                Assert.Equal(2, http.Requests("/page.txt").Count);
            }
        }

        [Fact]
        public void CacheIsHeldToMaximumSize()
        {
            var data = Bytes(64 * 1024);
            using (var http = new LoopbackHttp(r => Ok(data)))
            {
                var dir = NewDir();
                // The cap is 160 KiB and each file is 64 KiB: three files make 192 KiB, which is
                // over the cap, while two make 128 KiB, so exactly two may remain.
                DownloaderManager.SetMaximumCacheSize(dir, 160 * 1024);
                var files = new[] { "1.bin", "2.bin", "3.bin" }.Select(n => Cached(http.Url + n, dir).Run().Result.LocalFile).ToList();
                Assert.Equal(2, files.Count(File.Exists));
            }
        }

        /// <summary>
        /// Answers a 401 by setting the realm's credential to u/p and counting calls; proxy errors
        /// are ignored.
        /// </summary>
        class Answer : IDownloadErrorHandler
        {
            public int Calls;
            public void ProxyAuthError(AuthErrorArgs e) { }
            public void AuthError(AuthErrorArgs e)
            {
                Calls++;
                e.Realm.Credential = new NetworkCredential("u", "p");
            }
        }

        [Fact]
        public void AuthErrorHandlerAnswers401AndTheRequestIsRetried()
        {
            // The server accepts only Basic credentials for user u and password p, built here the
            // same way a client would send them.
            var good = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("u:p"));
            using (var http = new LoopbackHttp(r => r.Headers["Authorization"] == good ? Ok(new byte[] { 1 })
                : new Reply { Code = 401, Headers = "WWW-Authenticate: Basic realm=\"r\"\r\n" }))
            {
                var handler = new Answer();
                // The handler is registered through the static DownloaderManager, so finally
                // unregisters it and clears stored credentials before other tests run.
                DownloaderManager.Register(handler);
                try
                {
                    var d = new Downloader(() => WebRequest.Create(http.Url + "secret"), DownloaderOptions.None);
                    d.SetDownloadDir(NewDir());
                    Assert.Equal(HttpStatusCode.OK, d.Run().Result.ResultCode);
                    Assert.Equal(1, handler.Calls);
                }
                finally
                {
                    DownloaderManager.Unregister(handler);
                    DownloaderManager.ClearCredentials();
                }
            }
        }

        [Fact]
        public void NotFoundIsAResultAndServerErrorsAreRetriedUpToMaxRetries()
        {
            using (var http = new LoopbackHttp(r => new Reply { Code = r.Path == "/gone" ? 404 : 500 }))
            {
                var d = new Downloader(() => WebRequest.Create(http.Url + "gone"), DownloaderOptions.None);
                d.SetDownloadDir(NewDir());
                // A 404 comes back as a result with no local file rather than as an exception.
                var r = d.Run().Result;
                Assert.Equal(HttpStatusCode.NotFound, r.ResultCode);
                Assert.Null(r.LocalFile);

                // MaxRetries = 1 allows one retry after the first 500, so two requests reach
                // /broken before the WebException faults the task.
                d = new Downloader(() => WebRequest.Create(http.Url + "broken"), DownloaderOptions.None) { MaxRetries = 1 };
                d.SetDownloadDir(NewDir());
                var e = Assert.Throws<AggregateException>(() => d.Run().Wait());
                Assert.IsType<WebException>(e.InnerException);
                Assert.Equal(2, http.Requests("/broken").Count);
            }
        }
    }
}
