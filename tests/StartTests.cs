using System.IO;
using System.Threading;
using Xunit;

namespace EmailGateway.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedGatewayStoresIncomingMailAndStoppedOneLeavesIt()
        {
            using (var gateway = new TestGateway())
            {
                foreach (var folder in new[] { "Incoming", "Outgoing", "Invalid", "Unknown", "Exceptions", "Sync", "Import", "Client", "UnDelivered" })
                {
                    Assert.True(Directory.Exists(Path.Combine(gateway.Root, "Mail", folder)), folder);
                }
                var mail = TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Hi", "Hello", "X-PELDEBEX-XFrom: " + TestGateway.UserAddress);
                gateway.Start();
                var first = TestGateway.Drop(gateway.MailBox.Incoming, mail);
                Assert.True(TestGateway.WaitFor(() => gateway.Count("select count(*) from Emails") == 1));

                gateway.Program.Stop();
                var second = TestGateway.Drop(gateway.MailBox.Incoming, mail.Replace("Subject: Hi", "Subject: After stop"));
                Thread.Sleep(3000);

                Assert.False(File.Exists(first));
                Assert.True(File.Exists(second));
                Assert.Equal(1L, gateway.Count("select count(*) from Emails"));
            }
        }
    }
}
