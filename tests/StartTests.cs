/*
 * Runs one gateway through start, storing and stop. It checks that the mailbox folders exist once
 * the gateway is built, and that a started gateway takes a mail out of Incoming and stores it. It
 * then checks that stopping while a large mail is being stored does not mark that mail as failed,
 * and that a mail dropped after the stop is neither picked up nor stored.
 */
using System;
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
                // The folders exist right after construction, before Start is called.
                foreach (var folder in new[] { "Incoming", "Outgoing", "Invalid", "Unknown", "Exceptions", "Sync", "Import", "Client", "UnDelivered" })
                {
                    Assert.True(Directory.Exists(Path.Combine(gateway.Root, "Mail", folder)), folder);
                }
                var mail = TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Hi", "Hello", "X-PELDEBEX-XFrom: " + TestGateway.UserAddress);
                gateway.Start();
                var first = TestGateway.Drop(gateway.MailBox.Incoming, mail);
                Assert.True(TestGateway.WaitFor(() => gateway.Count("select count(*) from Emails") == 1));

                // Stop comes while a large mail is being stored: that mail is no failed mail.
                var depot = Path.Combine(gateway.Root, "FileDepot");
                var depotFiles = Directory.GetFiles(depot).Length;
                // The mail carries about 30 MB of zero bytes as a base64 attachment. It is written
                // outside Incoming first, so the move below puts the whole file there at once and
                // the gateway never reads a half-written file.
                var large = TestGateway.Drop(gateway.Root, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Large", "Hello",
                    "X-PELDEBEX-XFrom: " + TestGateway.UserAddress).Replace("Content-Type: text/plain; charset=utf-8",
                    "Content-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: text/plain\n\nLarge\n--b\nContent-Type: application/octet-stream; name=data.bin\n"
                    + "Content-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(new byte[30000000], Base64FormattingOptions.InsertLineBreaks) + "\n--b--"));
                File.Move(large, Path.Combine(gateway.MailBox.Incoming, Path.GetFileName(large)));
                // A new file in the depot shows that the large mail's attachment is being stored,
                // which is the moment Stop is meant to hit.
                Assert.True(TestGateway.WaitFor(() => Directory.GetFiles(depot).Length > depotFiles));
                gateway.Program.Stop();
                var second = TestGateway.Drop(gateway.MailBox.Incoming, mail.Replace("Subject: Hi", "Subject: After stop"));
                // Gives any watcher still running time to pick up the second mail; none should.
                Thread.Sleep(3000);

                Assert.False(File.Exists(first));
                Assert.True(File.Exists(second));
                Assert.Equal(0L, gateway.Count("select count(*) from Emails where Subject = 'After stop'"));
                // Empty Exceptions and Invalid folders show that the interrupted large mail was
                // not treated as a failed one.
                Assert.Empty(Directory.GetFiles(gateway.MailBox.Exception));
                Assert.Empty(Directory.GetFiles(gateway.MailBox.Invalid));
            }
        }
    }
}
