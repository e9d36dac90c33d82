using Brivonix.Service;
using Brivonix.Stubs.Hub;
using Xunit;

namespace Brivonix.Tests.Service
{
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
    }
}
