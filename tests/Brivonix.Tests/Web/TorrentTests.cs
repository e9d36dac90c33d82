/*
 * Tests the torrent code with the loopback server acting as both the .torrent host and the HTTP
 * seed. It covers the generator's exact bencoded output and single and multi runs that fetch
 * pieces by Range, resuming from a partly present file. It also covers the fault when the seed
 * answers 404, deletion during a transfer, and seeding a generated torrent. xUnit builds a new
 * instance for each test, so the constructor gives every test its own registry folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Brivonix.Utils;
using Brivonix.Web;
using Xunit;
using static Brivonix.Tests.Web.LoopbackHttp;

namespace Brivonix.Tests.Web
{
    [Collection("Web")]
    public class TorrentTests
    {
        /// <summary>
        /// Piece length of 256 KiB, which the generator's output is expected to use.
        /// </summary>
        const int Piece = 256 * 1024;

        public TorrentTests()
        {
            // TorrentsState reads the registry; Mono keeps it in files.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(NewDir(), "registry"));
        }

        /// <summary>Writes base/sub/f.bin and its .torrent under out/sub.</summary>
        static string Generate(string baseDir, string outDir, byte[] data)
        {
            var file = Path.Combine(baseDir, "sub", "f.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            // Files.Single() fails unless exactly one torrent path is returned for the one input
            // file.
            return new Brivonix.Web.TorrentGenerator(baseDir + "/", new[] { file }, outDir).Files.Single();
        }

        [Fact]
        public void TorrentGeneratorWritesASingleFileTorrentUnderTheOutputFolder()
        {
            var dir = NewDir();
            var data = Bytes(Piece + 10);
            var torrent = Generate(Path.Combine(dir, "base"), Path.Combine(dir, "out"), data);
            Assert.Equal(Path.Combine(dir, "out", "sub", "f.bin.torrent"), torrent);
            var sha = SHA1.Create();
            // Each piece hash is a 20-byte SHA-1, one for the full 256 KiB slice and one for the
            // 10-byte tail, 40 bytes in all.
            var pieces = sha.ComputeHash(data, 0, Piece).Concat(sha.ComputeHash(data, Piece, 10)).ToArray();
            // A bencoded dictionary with keys in sorted order: info holds length, name, piece
            // length and pieces.
            var expect = Encoding.ASCII.GetBytes("d4:infod6:lengthi" + data.Length + "e4:name5:f.bin12:piece lengthi" + Piece + "e6:pieces40:")
                .Concat(pieces).Concat(Encoding.ASCII.GetBytes("ee"));
            Assert.Equal(expect, File.ReadAllBytes(torrent));
        }

        [Fact]
        public void RunAndRunMultiFetchFromTheHttpSeedAndReachSeeding()
        {
            var dir = NewDir();
            var data = Bytes(2 * Piece + 100);
            var torrent = File.ReadAllBytes(Generate(Path.Combine(dir, "pub"), Path.Combine(dir, "pub"), data));
            // Paths ending in .torrent get the metadata; any other path serves the data and
            // honours Range.
            using (var http = new LoopbackHttp(r => r.Path.EndsWith(".torrent") ? Ok(torrent) : Ranged(r, data)))
            {
                var cache = Path.Combine(dir, "cache");
                var single = new Brivonix.Web.Torrent(() => WebRequest.Create(http.Url + "t/f.bin.torrent"), cache, "one");
                single.HttpUrl = new Uri(http.Url + "seed/");
                long started = 0;
                // Records the total size reported when the download starts.
                single.DownloadStart += (s, e) => started = e.ContentLength;
                var r = single.Run().Result;
                Assert.Equal(Path.Combine(cache, "one", "f.bin"), r.LocalFile);
                Assert.Equal(data, File.ReadAllBytes(r.LocalFile));
                Assert.Equal(data.Length, started);
                Assert.Equal(data.Length, single.CollectStats().Single().DownloadedBytes);
                single.Dispose();

                // The first piece is already on disk, so only the other two are fetched.
                var two = Path.Combine(cache, "two");
                Directory.CreateDirectory(two);
                // Only the first piece is present, so the other two are fetched as bytes
                // 262144–524287 and 524288–524387 (the body is 2 × 262144 + 100 bytes).
                File.WriteAllBytes(Path.Combine(two, "f.bin"), data.Take(Piece).ToArray());
                var multi = new Brivonix.Web.Torrent(() => WebRequest.Create(http.Url + "t/f.bin.torrent"), cache, "two");
                multi.HttpUrl = new Uri(http.Url + "seed2/f.bin");
                var files = multi.RunMulti().Result.Files.ToList();
                Assert.Equal(new[] { Path.Combine(two, "f.bin") }, files);
                Assert.Equal(data, File.ReadAllBytes(files[0]));
                Assert.Equal(new[] { "bytes=" + Piece + "-" + (2 * Piece - 1), "bytes=" + 2 * Piece + "-" + (data.Length - 1) },
                    http.Requests("/seed2/f.bin").Select(q => q.Headers["Range"]));
                multi.Dispose();
            }
        }

        [Fact]
        public void ASeedThatFailsFaultsRunWithPeeringFail()
        {
            var dir = NewDir();
            var torrent = File.ReadAllBytes(Generate(Path.Combine(dir, "pub"), Path.Combine(dir, "pub"), Bytes(1000)));
            using (var http = new LoopbackHttp(r => r.Path.EndsWith(".torrent") ? Ok(torrent) : new Reply { Code = 404 }))
            using (var t = new Brivonix.Web.Torrent(() => WebRequest.Create(http.Url + "t/f.bin.torrent"), Path.Combine(dir, "cache"), "x"))
            {
                t.HttpUrl = new Uri(http.Url + "seed/");
                // The seed's 404 must fault the task within the 10-second wait, surfacing as an
                // AggregateException around PeeringFailException.
                var e = Assert.Throws<AggregateException>(() => t.Run().Wait(10000));
                Assert.IsType<PeeringFailException>(e.InnerException);
            }
        }

        [Fact]
        public void DeleteInMidTransferLeavesNoFileBehind()
        {
            var dir = NewDir();
            var data = Bytes(3 * Piece);
            var torrent = File.ReadAllBytes(Generate(Path.Combine(dir, "pub"), Path.Combine(dir, "pub"), data));
            // A 10 ms pause per 4 KiB chunk stretches the 768 KiB body so Delete arrives while the
            // file is still being written.
            using (var http = new LoopbackHttp(r => r.Path.EndsWith(".torrent") ? Ok(torrent) : Ranged(r, data, "", 10)))
            using (var t = new Brivonix.Web.Torrent(() => WebRequest.Create(http.Url + "t/f.bin.torrent"), Path.Combine(dir, "cache"), "x"))
            {
                var file = Path.Combine(dir, "cache", "x", "f.bin");
                t.HttpUrl = new Uri(http.Url + "seed/");
                t.Run();
                // Waits up to 10 seconds for the transfer to create its file.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(file), 10000));
                t.Delete();
                // Allows 1.5 seconds for the delete to take effect before checking.
                Thread.Sleep(1500);
                Assert.False(File.Exists(file));
            }
        }

        /// <summary>
        /// Logger that sets Seeding once the seeding message for f.bin is logged.
        /// </summary>
        class Lines : ILogger
        {
            public readonly ManualResetEventSlim Seeding = new ManualResetEventSlim();
            public void Add(LogItem item)
            {
                if (item.Message.StartsWith("Web: Seeding torrent files from f.bin")) Seeding.Set();
            }
        }

        [Fact]
        public void SeedFileSeedsATorrentBesideItsContent()
        {
            var dir = NewDir();
            var torrent = Generate(dir, dir, Bytes(1000));
            var log = new Lines();
            Log.AddLogger(log);
            try
            {
                using (var torrents = new Torrents())
                {
                    // The torrent lies in dir/sub beside f.bin, and dir is given as the content
                    // base.
                    Assert.True(torrents.SeedFile(torrent, dir));
                    Assert.True(log.Seeding.Wait(10000));
                    // The one torrent lists the content file by its full path.
                    Assert.Equal(new[] { Path.Combine(dir, "sub", "f.bin") }, torrents.Single().FileList());
                }
            }
            finally
            {
                Log.RemoveLogger(log);
            }
        }
    }
}
