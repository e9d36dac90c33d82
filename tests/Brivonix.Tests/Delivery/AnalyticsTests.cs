/*
 * Checks that analytics events reach a local queue stub with their properties, fixed data and
 * client fields, and that failures reach OnError. The constructor sets the account, queue, key and
 * endpoint environment variables before calling AzureQueueDataSender.GetDefault. A test that
 * changes one of these must call GetDefault again, and the next test's constructor sets them back.
 * Analytics, its events and FixedData are static, so every handler is removed in Dispose or in a
 * finally block. The "Analytics" collection keeps these tests out of parallel runs with other
 * tests in the same collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Brivonix.Analytics.Client;
using Brivonix.Stubs.Analytics;
using Xunit;

namespace Brivonix.Tests.Delivery
{
    using Analytics = Brivonix.Analytics.Client.Analytics;

    [Collection("Analytics")]
    public class AnalyticsTests : IDisposable
    {
        /// <summary>
        /// The key is the base64 of fixed text and must match the key given to the queue stub.
        /// </summary>
        private static readonly string Key = Convert.ToBase64String(Encoding.UTF8.GetBytes("analytics-test-key"));
        private readonly QueueStub queue_ = new QueueStub("acct", "events", Key);
        /// <summary>
        /// OnError may fire on another thread. The blocking collection lets tests wait for each
        /// failure in arrival order.
        /// </summary>
        private readonly BlockingCollection<OnSendFailedEventArgs> errors_ = new BlockingCollection<OnSendFailedEventArgs>();

        private class TestEvent : ClientAnalytics
        {
            public TestEvent(string category)
            {
                Category = category;
                Event = "Test";
            }

            /// <summary>
            /// GameShortName and GTID have no setter and are never assigned here. The send test
            /// expects them to carry the values given to FixedData.SetFixedData.
            /// </summary>
            [AnalyticsProperty("game_short_name", true)]
            public string GameShortName { get; }

            [AnalyticsProperty("gtid", true)]
            public string GTID { get; }

            [AnalyticsProperty("status")]
            public string Status { get; set; }
        }

        public AnalyticsTests()
        {
            Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_ACCOUNT", "acct");
            Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_QUEUE", "events");
            Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_KEY", Key);
            Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_ENDPOINT", queue_.Endpoint);
            Analytics.DataSender = AzureQueueDataSender.GetDefault();
            Analytics.OnError += OnError;
            FixedData.SetFixedData("game", "gtid-1");
        }

        private void OnError(object sender, OnSendFailedEventArgs e)
        {
            errors_.Add(e);
        }

        public void Dispose()
        {
            Analytics.OnError -= OnError;
            queue_.Dispose();
        }

        private Dictionary<string, object> Sent()
        {
            string text;
            // Waits up to 10 seconds for one message. A timeout fails the test instead of hanging.
            Assert.True(queue_.Messages.TryTake(out text, 10000));
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        [Fact]
        public void EventReachesQueueWithPropertiesAndFixedData()
        {
            var succeeded = new TaskCompletionSource<bool>();
            EventHandler<OnSendSucceededEventArgs> handler = (s, e) => succeeded.TrySetResult(true);
            Analytics.OnSendSucceeded += handler;
            try
            {
                var ev = new TestEvent("Hub") { Status = "Running" };
                ev.SetProperty("error_code", "5", DataType.Integer);
                ev.Send();
                // If the send does not succeed in time, the failure message lists every error
                // collected so far.
                Assert.True(succeeded.Task.Wait(10000), string.Join(";", errors_));
                var sent = Sent();
                Assert.Equal("Hub", sent["category"]);
                Assert.Equal("Test", sent["event"]);
                Assert.Equal("Running", sent["status"]);
                Assert.Equal("game", sent["game_short_name"]);
                Assert.Equal("gtid-1", sent["gtid"]);
                Assert.Equal(5, sent["error_code"]);
                // client_version and debug_mode are never set by the event, so the sending path
                // adds them.
                Assert.Equal(Analytics.CLIENT_VERSION, sent["client_version"]);
                Assert.Equal(0, sent["debug_mode"]);
            }
            finally
            {
                Analytics.OnSendSucceeded -= handler;
            }
        }

        [Fact]
        public void MissingSenderInvalidEventAndRejectedPostReachOnError()
        {
            // With no sender, this first event is expected to fail with High severity.
            Analytics.DataSender = null;
            new TestEvent("Hub").Send();
            // The sender is restored so that the second failure comes from the empty category
            // alone, reported as a validation error.
            Analytics.DataSender = AzureQueueDataSender.GetDefault();
            new TestEvent("").Send();
            // A three-byte key makes the next default sender post with a key the stub rejects,
            // which gives the 403.
            Environment.SetEnvironmentVariable("BRIVONIX_ANALYTICS_KEY", Convert.ToBase64String(new byte[] { 1, 2, 3 }));
            Analytics.DataSender = AzureQueueDataSender.GetDefault();
            new TestEvent("Hub").Send();

            OnSendFailedEventArgs e;
            Assert.True(errors_.TryTake(out e, 10000));
            Assert.Equal(Severity.High, e.Severity);
            Assert.True(errors_.TryTake(out e, 10000));
            Assert.Equal(Severity.Normal, e.Severity);
            Assert.Contains("validation", e.ToString());
            Assert.True(errors_.TryTake(out e, 10000));
            Assert.Equal(Severity.Normal, e.Severity);
            Assert.Contains("403", e.Reason);
            // None of the three events may have reached the queue.
            Assert.Empty(queue_.Messages);
        }

        [Fact]
        public void PreSendValueIsSentButNotOverClientVersion()
        {
            EventHandler<PreSendEventArgs> handler = (s, e) =>
            {
                e.EventData.SetProperty("partner_id", "p7", DataType.String);
                e.EventData.SetProperty("client_version", "9", DataType.Integer);
            };
            Analytics.PreSend += handler;
            try
            {
                new TestEvent("Hub").Send();
                var sent = Sent();
                Assert.Equal("p7", sent["partner_id"]);
                Assert.Equal(Analytics.CLIENT_VERSION, sent["client_version"]);
            }
            finally
            {
                Analytics.PreSend -= handler;
            }
        }
    }
}
