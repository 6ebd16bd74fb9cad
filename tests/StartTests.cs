using System.IO;
using Xunit;

namespace EmailGateway.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartCreatesTheFolderTreeAndTablesAndStopsCleanly()
        {
            using (var gateway = new TestGateway())
            {
                gateway.Start();
                foreach (var folder in new[] { "Incoming", "Outgoing", "Invalid", "Unknown", "Exceptions", "Sync", "Import", "Client", "UnDelivered" })
                {
                    Assert.True(Directory.Exists(Path.Combine(gateway.Root, "Mail", folder)), folder);
                }
                Assert.Equal(0L, gateway.Count("select count(*) from Emails"));
                Assert.True(TestGateway.Log.Contains("Started DeliveryScheduler"));
                gateway.Program.Stop();
                Assert.True(TestGateway.Log.Contains("Stopped MessageDeliver"));
            }
        }
    }
}
