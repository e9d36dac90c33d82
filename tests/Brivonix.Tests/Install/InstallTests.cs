using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Brivonix.Install;
using Shared.Tangling;
using Xunit;

namespace Brivonix.Tests.Install
{
    public class InstallTests
    {
        // An exe's bytes with data tangled onto its end: text, its length (or a given one), marker.
        static byte[] Tangled(string text, int? length = null)
        {
            var data = Encoding.UTF8.GetBytes(text);
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x4d, 0x5a, 0x90, 0 }, 0, 4);
            ms.Write(data, 0, data.Length);
            ms.Write(BitConverter.GetBytes(length ?? data.Length), 0, 4);
            ms.Write(Encoding.ASCII.GetBytes("TANGLED!"), 0, 8);
            return ms.ToArray();
        }

        static Dictionary<string, string> Untangle(byte[] exe)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, exe);
            try
            {
                using (var fs = File.OpenRead(file))
                    return FileTangler.Untangle(fs);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void UntangleReadsTheDataAppendedToTheExe()
        {
            var data = Untangle(Tangled("partner_id=p1\nbranding_name=Blue=Sky\nad_campaign=\n"));
            Assert.Equal(3, data.Count);
            Assert.Equal("p1", data["partner_id"]);
            Assert.Equal("Blue=Sky", data["branding_name"]);
            Assert.Equal("", data["ad_campaign"]);
            Assert.Null(Untangle(new byte[] { 0x4d, 0x5a }));
            Assert.Null(Untangle(new byte[64]));
        }

        [Fact]
        public void UntangleRejectsMalformedData()
        {
            Assert.Throws<TanglerException>(() => Untangle(Tangled("a=b", 1000)));
            Assert.Throws<TanglerException>(() => Untangle(Tangled("a=b\nnovalue\n")));
        }

        // Starts a loopback server, points ServerCalls at it, and runs the test against it.
        static void WithServer(Action<HttpListener> test)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Environment.SetEnvironmentVariable(ServerCalls.ServerSetting, "http://127.0.0.1:" + port + "/api/");
            try
            {
                test(listener);
            }
            finally
            {
                Environment.SetEnvironmentVariable(ServerCalls.ServerSetting, null);
                listener.Close();
            }
        }

        // Answers one request with the status; returns its path and body.
        static Task<string> Answer(HttpListener listener, int status)
        {
            return Task.Run(() =>
            {
                var ctx = listener.GetContext();
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
                return ctx.Request.Url.PathAndQuery + " " + body;
            });
        }

        [Fact]
        public void SendInstallerDataPostsGtidAndTanglerData()
        {
            var data = new InstallData { GTID = "g-1", TanglerData = new Dictionary<string, string> { { "partner_id", "p 1" } } };
            Assert.Null(ServerCalls.SendInstallerData(data));
            WithServer(listener =>
            {
                var request = Answer(listener, 202);
                var resp = (HttpWebResponse)ServerCalls.SendInstallerData(data);
                Assert.Equal(HttpStatusCode.Accepted, resp.StatusCode);
                Assert.Equal("/api/installer/data partner_id=p%201&gtid=g-1", request.Result);

                request = Answer(listener, 500);
                resp = (HttpWebResponse)ServerCalls.SendInstallerData(new InstallData { GTID = "g-2" });
                Assert.Equal(HttpStatusCode.InternalServerError, resp.StatusCode);
                Assert.EndsWith(" gtid=g-2", request.Result);
            });
        }

        [Fact]
        public void SendInstallerLogsUploadsALogStillHeldOpen()
        {
            var log = Path.GetTempFileName();
            WithServer(listener =>
            {
                var request = Answer(listener, 200);
                using (var w = new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    w.Write(Encoding.UTF8.GetBytes("burn log"), 0, 8);
                    w.Flush();
                    ServerCalls.SendInstallerLogs(log);
                    Assert.True(request.Wait(10000));
                    Assert.Equal("/api/installer/logs/failure?gtid= burn log", request.Result);
                }
            });
            File.Delete(log);
        }
    }
}
