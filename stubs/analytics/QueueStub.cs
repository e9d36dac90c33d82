// Stand-in for the Azure Storage queue service, for tests: a loopback HTTP listener that takes
// "Put Message" posts (POST /{account}/{queue}/messages, path-style as the storage emulator
// addresses them) like AzureQueueDataSender sends, checks their SharedKey signature against the
// account key, and keeps each message's decoded text for the test to read. Compiled into
// tests/Brivonix.Tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace Brivonix.Stubs.Analytics
{
    public sealed class QueueStub : IDisposable
    {
        private readonly HttpListener listener_ = new HttpListener();
        private readonly string account_;
        private readonly string queue_;
        private readonly byte[] key_;

        /// <summary>The decoded text of every accepted message, in arrival order.</summary>
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

        /// <summary>The address to give the sender as its endpoint setting.</summary>
        public string Endpoint { get; }

        public QueueStub(string account, string queue, string base64Key)
        {
            account_ = account;
            queue_ = queue;
            key_ = Convert.FromBase64String(base64Key);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener_.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener_.Start();
            Endpoint = "http://127.0.0.1:" + port + "/" + account + "/";
            Task.Run(() => Serve());
        }

        private void Serve()
        {
            while (listener_.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener_.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                context.Response.StatusCode = Handle(context.Request);
                context.Response.Close();
            }
        }

        private int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/" + account_ + "/" + queue_ + "/messages")
                return 404;
            if (request.Headers["Authorization"] != "SharedKey " + account_ + ":" + Signature(request))
                return 403;
            string body;
            using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            try
            {
                string text = XElement.Parse(body).Element("MessageText").Value;
                Messages.Add(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
                return 201;
            }
            catch (Exception)
            {
                return 400;
            }
        }

        /// <summary>
        /// The SharedKey signature of the blob, queue and file services: HMAC-SHA256 over the verb,
        /// eleven standard headers, the x-ms- headers and the canonical resource.
        /// </summary>
        private string Signature(HttpListenerRequest request)
        {
            var headers = request.Headers;
            string length = headers["Content-Length"] == "0" ? "" : headers["Content-Length"];
            var lines = new List<string> { request.HttpMethod, headers["Content-Encoding"], headers["Content-Language"], length,
                headers["Content-MD5"], headers["Content-Type"], headers["Date"], headers["If-Modified-Since"], headers["If-Match"],
                headers["If-None-Match"], headers["If-Unmodified-Since"], headers["Range"] };
            lines.AddRange(headers.AllKeys.Where(k => k.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal).Select(k => k.ToLowerInvariant() + ":" + headers[k].Trim()));
            string resource = "/" + account_ + request.Url.AbsolutePath;
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            foreach (string name in query.AllKeys.OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal))
                resource += "\n" + name.ToLowerInvariant() + ":" + query[name];
            lines.Add(resource);
            using (var hmac = new HMACSHA256(key_))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
        }

        public void Dispose()
        {
            listener_.Close();
        }
    }
}
