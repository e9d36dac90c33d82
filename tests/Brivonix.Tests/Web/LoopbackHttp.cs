/*
 * A test HTTP server and its helpers. A background thread accepts connections and hands each one
 * to the thread pool. There the request line and headers are parsed, the request is recorded under
 * a lock, and the handler's reply is written with Connection: close. Tests read recorded requests
 * by path to count fetches and inspect headers, use Ranged to serve resumable bodies, and take
 * folders from NewDir under a root that the Web collection fixture deletes after its tests. Only
 * the request head is read, never a body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Brivonix.Tests.Web
{
    /// <summary>
    /// xUnit creates one TempRoot for the whole Web collection and disposes it after the
    /// collection's last test, deleting every folder NewDir made; the tests in the collection do
    /// not run in parallel.
    /// </summary>
    [CollectionDefinition("Web", DisableParallelization = true)]
    public class WebCollection : ICollectionFixture<WebCollection.TempRoot>
    {
        public sealed class TempRoot : IDisposable
        {
            public void Dispose() { Directory.Delete(LoopbackHttp.Root, true); }
        }
    }

    /// <summary>
    /// A small HTTP/1.1 server on 127.0.0.1 (a free port), one request per connection; it
    /// records every request and answers with what the test's handler returns.
    /// </summary>
    public sealed class LoopbackHttp : IDisposable
    {
        public class Request
        {
            public string Method, Path;
            /// <summary>
            /// Header lookup ignores case, so tests can read "Range" or "range" alike.
            /// </summary>
            public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        }

        public class Reply
        {
            public int Code = 200;
            public string Headers = "";
            public byte[] Body = new byte[0];
            /// <summary>
            /// Milliseconds slept before each 4096-byte chunk of the body is written.
            /// </summary>
            public int ChunkDelayMs;
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back after Start to
        /// build Url.
        /// </summary>
        readonly TcpListener listener_ = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<Request, Reply> handler_;
        readonly List<Request> requests_ = new List<Request>();

        public LoopbackHttp(Func<Request, Reply> handler)
        {
            handler_ = handler;
            listener_.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener_.LocalEndpoint).Port + "/";
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public List<Request> Requests(string path)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new requests
            // keep arriving.
            lock (requests_) return requests_.Where(r => r.Path == path).ToList();
        }

        public static Reply Ok(byte[] body, string headers = "") { return new Reply { Body = body, Headers = headers }; }

        /// <summary>Serves body, or the slice a "Range: bytes=a-b" asks for with a 206.</summary>
        public static Reply Ranged(Request r, byte[] body, string headers = "", int chunkDelayMs = 0)
        {
            var reply = new Reply { Body = body, Headers = headers, ChunkDelayMs = chunkDelayMs };
            var range = r.Headers["Range"];
            if (range != null)
            {
                // Substring(6) drops "bytes=", and an open end serves to the last byte: for a
                // 1000-byte body, "bytes=100-" gives a=100 and b=999, so 900 bytes are sent with
                // Content-Range bytes 100-999/1000.
                var ab = range.Substring(6).Split('-');
                long a = long.Parse(ab[0]), b = ab[1] == "" ? body.Length - 1 : long.Parse(ab[1]);
                reply.Code = 206;
                reply.Body = body.Skip((int)a).Take((int)(b - a + 1)).ToArray();
                reply.Headers += "Content-Range: bytes " + a + "-" + b + "/" + body.Length + "\r\n";
            }
            return reply;
        }

        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "bwt-" + Guid.NewGuid().ToString("N"));

        /// <summary>A new folder under one temporary root, removed after the Web tests.</summary>
        public static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        public static byte[] Bytes(int n)
        {
            var b = new byte[n];
            // The generator is seeded with the length, so the same n always gives the same bytes;
            // a server handler and a test calling Bytes separately get matching data.
            new Random(n).NextBytes(b);
            return b;
        }

        void Accept()
        {
            while (true)
            {
                TcpClient c;
                // Stop in Dispose makes AcceptTcpClient throw, which ends this loop.
                try { c = listener_.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            try
            {
                var s = c.GetStream();
                // A request line such as "GET /path HTTP/1.1" splits into method and path; the
                // path keeps its query string.
                var first = ReadLine(s).Split(' ');
                var req = new Request { Method = first[0], Path = first[1] };
                // Header lines end at the blank line; each is split at its first colon and the
                // value is trimmed.
                for (var line = ReadLine(s); line != ""; line = ReadLine(s))
                {
                    int i = line.IndexOf(':');
                    req.Headers[line.Substring(0, i)] = line.Substring(i + 1).Trim();
                }
                lock (requests_) requests_.Add(req);
                var r = handler_(req);
                var head = "HTTP/1.1 " + r.Code + " X\r\n" + r.Headers
                    + (r.Code == 304 ? "" : "Content-Length: " + r.Body.Length + "\r\n") + "Connection: close\r\n\r\n";
                var h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                for (int o = 0; o < r.Body.Length; o += 4096)
                {
                    Thread.Sleep(r.ChunkDelayMs);
                    s.Write(r.Body, o, System.Math.Min(4096, r.Body.Length - o));
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            // Reads one byte at a time so nothing past the line is consumed; CR is dropped, and
            // end of stream also ends the line.
            for (int b = s.ReadByte(); b >= 0 && b != '\n'; b = s.ReadByte())
                if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }

        public void Dispose()
        {
            listener_.Stop();
        }
    }
}
