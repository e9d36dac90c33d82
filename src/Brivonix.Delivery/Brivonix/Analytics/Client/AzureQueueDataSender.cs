using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Brivonix.Analytics.Client
{
    /// <summary>
    /// Posts each event as one message to an Azure Storage queue, signed with the account's shared
    /// key. The account, queue and key come from the environment settings
    /// BRIVONIX_ANALYTICS_ACCOUNT, BRIVONIX_ANALYTICS_QUEUE and BRIVONIX_ANALYTICS_KEY (base64);
    /// BRIVONIX_ANALYTICS_ENDPOINT, ending in '/', may name another queue service address than
    /// https://{account}.queue.core.windows.net/.
    /// </summary>
    public class AzureQueueDataSender : IDataSender
    {
        private readonly string account_;
        private readonly string key_;
        private readonly Uri messages_;

        private AzureQueueDataSender(string account, string key, Uri messages)
        {
            account_ = account;
            key_ = key;
            messages_ = messages;
        }

        /// <summary>
        /// Returns null while a setting is missing, which Analytics reports as no sender configured.
        /// </summary>
        public static AzureQueueDataSender GetDefault()
        {
            string account = Environment.GetEnvironmentVariable("BRIVONIX_ANALYTICS_ACCOUNT");
            string queue = Environment.GetEnvironmentVariable("BRIVONIX_ANALYTICS_QUEUE");
            string key = Environment.GetEnvironmentVariable("BRIVONIX_ANALYTICS_KEY");
            if (String.IsNullOrEmpty(account) || String.IsNullOrEmpty(queue) || String.IsNullOrEmpty(key))
                return null;
            string endpoint = Environment.GetEnvironmentVariable("BRIVONIX_ANALYTICS_ENDPOINT") ?? "https://" + account + ".queue.core.windows.net/";
            return new AzureQueueDataSender(account, key, new Uri(new Uri(endpoint), queue + "/messages"));
        }

        /// <summary>
        /// The task faults when the queue service answers anything but 2xx or cannot be reached.
        /// </summary>
        public Task SendDataAsync(string data)
        {
            return Task.Run(() =>
            {
                byte[] body = Encoding.UTF8.GetBytes("<QueueMessage><MessageText>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) + "</MessageText></QueueMessage>");
                var request = (HttpWebRequest)WebRequest.Create(messages_);
                request.Method = "POST";
                request.ContentLength = body.Length;
                Brivonix.Web.Azure.AuthRequest(account_, key_, request, false);
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                // GetResponse itself throws on 4xx and 5xx
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if ((int)response.StatusCode / 100 != 2)
                        throw new WebException("Queue answered " + (int)response.StatusCode + " " + response.StatusDescription);
                }
            });
        }
    }
}
