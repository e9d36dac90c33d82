using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Brivonix.Analytics.Client;
using Brivonix.Service;
using Brivonix.Stubs.Analytics;
using Brivonix.Stubs.Hub;
using Brivonix.Tests.Delivery;
using Xunit;

namespace Brivonix.Tests.Service
{
    [Collection("Analytics")]
    public class ServiceTests
    {
        [Fact]
        public void ProcessAppReachesTheHub()
        {
            var hub = new HubStandIn();
            using (hub.Open())
            {
                Connector.ProcessAppAsync("app-42");
            }
            Assert.Equal(new[] { "app-42" }, hub.Processed);
        }

        [Fact]
        public void HubStatusEventsCarryStatusAndFixedData()
        {
            TestRegistry.Ensure();
            var key = Convert.ToBase64String(new byte[] { 7, 7, 7 });
            using (var queue = new QueueStub("acct", "hub", key))
            {
                // These name the stub's account, queue, key and endpoint, and are set before
                // GetDefault is called below, so anything it reads from the environment matches
                // the stub.
                Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_ACCOUNT", "acct");
                Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_QUEUE", "hub");
                Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_KEY", key);
                Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_ENDPOINT", queue.Endpoint);
                Analytics.Client.Analytics.DataSender = AzureQueueDataSender.GetDefault();
                FixedData.SetFixedData("gsn", "gtid-9");
                new HubStatusEvent(ServiceControllerStatus.Stopped).Send();
                new HubStatusFailEvent(ServiceControllerStatus.StartPending).Send();
                var sent = new List<Dictionary<string, object>>();
                for (int i = 0; i < 2; i++)
                {
                    string text;
                    // Each take waits up to 10 seconds, and exactly two messages are expected, one
                    // for each event sent above.
                    Assert.True(queue.Messages.TryTake(out text, 10000));
                    sent.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text));
                }
                // The test does not rely on arrival order, so messages are sorted by event name
                // with an ordinal comparison: "Service Fail Status" comes before "Service Status"
                // because 'F' precedes 'S'.
                sent.Sort((a, b) => string.CompareOrdinal((string)a["event"], (string)b["event"]));
                Assert.Equal(new object[] { "Service Fail Status", "StartPending" }, new[] { sent[0]["event"], sent[0]["status"] });
                Assert.Equal(new object[] { "Service Status", "Stopped" }, new[] { sent[1]["event"], sent[1]["status"] });
                // Both events must carry the same category and the fixed data set above.
                foreach (var s in sent)
                {
                    Assert.Equal("Hub", s["category"]);
                    Assert.Equal("gsn", s["game_short_name"]);
                    Assert.Equal("gtid-9", s["gtid"]);
                }
            }
        }
    }
}
