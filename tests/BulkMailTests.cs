/*
 * Tests the bulk mail path. A user's mail to the bulk address carries a BulkEmailInfo.json
 * attachment that lists recipients with tag values. Processing it through the incoming manager is
 * expected to write one BulkEmails row, and one BulkEmailsSent row plus one personalised copy in
 * Outgoing for each recipient. BulkMail builds such a mail as raw text for the contact Ann and for
 * Bob, and Outgoing reads the copies back. The later tests check two things: an
 * X-PELDEBEX-BulkEmailId header reuses an existing bulk and skips recipients already sent out, and
 * capture, a bounce report and a reply each update the tracked row.
 */
using System;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace EmailGateway.Tests
{
    public class BulkMailTests
    {
        /// <summary>
        /// Static, so Bob has one id for the whole class. Each test only compares it with rows
        /// written in that same test.
        /// </summary>
        private static readonly Guid OtherId = Guid.NewGuid();

        /// <summary>A mail from the user to the bulk address with the bulk-info attachment for Ann (the contact) and Bob.</summary>
        private static string BulkMail(TestGateway gateway, string extraHeader = "")
        {
            // Each recipient's Tags pair a placeholder with its value. Bob's {{Code}} is null, and
            // the first test expects it to come out as an empty string.
            string json = "{\"Label\":\"Spring offer\",\"BulkRecipients\":["
                + "{\"EmailAddress\":\"" + TestGateway.ContactAddress + "\",\"ReceiverName\":\"Ann\",\"EntityType\":\"Contact\",\"EntityId\":\"" + gateway.ContactId
                + "\",\"Tags\":[{\"MarkupText\":\"{{Name}}\",\"Value\":\"Ann\"},{\"MarkupText\":\"{{Code}}\",\"Value\":\"A1\"}]},"
                + "{\"EmailAddress\":\"bob@example.net\",\"ReceiverName\":\"Bob\",\"EntityType\":\"Contact\",\"EntityId\":\"" + OtherId
                + "\",\"Tags\":[{\"MarkupText\":\"{{Name}}\",\"Value\":\"Bob\"},{\"MarkupText\":\"{{Code}}\",\"Value\":null}]}]}";
            // Header lines are joined with bare newlines, and each call gets a new Message-ID.
            // extraHeader, when given, must end with a newline so that MIME-Version starts a line
            // of its own.
            return "From: User <" + TestGateway.UserAddress + ">\nTo: " + EmailGatewayConstants.BulkEmailAddress + "\nSubject: Offer for {{Name}}\n"
                + "Date: Mon, 14 Dec 2026 10:00:00 +0000\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@example.com>\n"
                + "X-PELDEBEX-UserId: " + gateway.UserId + "\n" + extraHeader
                + "MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"b1\"\n\n"
                + "--b1\nContent-Type: text/plain; charset=utf-8\n\nDear {{Name}}, your code is {{Code}}.\n"
                + "--b1\nContent-Type: application/json\nContent-Disposition: attachment; filename=\"BulkEmailInfo.json\"\n\n" + json + "\n--b1--\n";
        }

        /// <summary>
        /// The order of the copies follows Directory.GetFiles, so callers pick a copy by its
        /// recipient, not by its index.
        /// </summary>
        private static MailMessage[] Outgoing(TestGateway gateway) =>
            Directory.GetFiles(gateway.MailBox.Outgoing, "*.eml").Select(f => new MailMessage(f)).ToArray();

        [Fact]
        public void BulkMailMakesTheBulkRowsAndOnePersonalisedCopyPerRecipient()
        {
            using (var gateway = new TestGateway())
            {
                var file = TestGateway.Drop(gateway.MailBox.Incoming, BulkMail(gateway));
                // ProcessEmail is called directly, so the whole path runs on the test thread
                // before the asserts.
                gateway.Program.IncomingManager.ProcessEmail(file);

                Assert.False(File.Exists(file));
                // The bulk row is the sending user's: EntityType is User, and both EntityId and
                // OwnerId are set to the user id.
                Assert.Equal(1L, gateway.Count("select count(*) from BulkEmails where Label = 'Spring offer' and EntityType = 'User' "
                    + "and EntityId = @p0 and OwnerId = @p0", gateway.UserId));
                // Sql returns the id as text, so the bulk id is compared as a string below.
                var bulkId = (string)gateway.Sql("select Id from BulkEmails");
                var copies = Outgoing(gateway);
                Assert.Equal(2, copies.Length);
                // The tags are filled in per recipient. For Ann, "Offer for {{Name}}" becomes
                // "Offer for Ann". For Bob, whose code is null, the body becomes "Dear Bob, your
                // code is .".
                foreach (var (name, address, entityId, body) in new[]
                {
                    ("Ann", TestGateway.ContactAddress, gateway.ContactId, "Dear Ann, your code is A1."),
                    ("Bob", "bob@example.net", OtherId, "Dear Bob, your code is .")
                })
                {
                    var copy = copies.Single(c => c.To.Single() == address);
                    Assert.Equal("Offer for " + name, copy.Subject);
                    Assert.Equal(body, copy.BodyPlainText.Trim());
                    // The recipient list attachment is removed from every copy.
                    Assert.DoesNotContain(copy.Attachments, a => a.Filename == "BulkEmailInfo.json");
                    // Each copy carries its BulkEmailItemId and ThreadId. The matching row starts
                    // out pending and not yet sent out.
                    Assert.Equal(1L, gateway.Count("select count(*) from BulkEmailsSent where Id = @p0 and BulkEmailId = @p1 and EntityType = 'Contact' "
                        + "and EntityId = @p2 and ThreadId = @p3 and IsPending = 1 and IsSendOut = 0",
                        copy.BulkEmailItemId, bulkId, entityId, copy.ThreadId));
                }
                // Each copy starts its own thread and has its own Message-ID.
                Assert.NotEqual(copies[0].ThreadId, copies[1].ThreadId);
                Assert.NotEqual(copies[0].MessageId, copies[1].MessageId);
            }
        }

        [Fact]
        public void ResendingABulkMailReusesTheBulkAndSkipsRecipientsAlreadySentOut()
        {
            using (var gateway = new TestGateway())
            {
                var bulkId = Guid.NewGuid();
                // An existing bulk in which Ann is already marked as sent out (IsPending 0,
                // IsSendOut 1).
                gateway.Sql("insert into BulkEmails (Id, Label) values (@p0, 'Old')", bulkId);
                gateway.Sql("insert into BulkEmailsSent (Id, Timestamp, BulkEmailId, EntityType, EntityId, IsPending, IsSendOut) "
                    + "values (@p0, '2026-01-01T00:00:00.0000000Z', @p1, 'Contact', @p2, 0, 1)", Guid.NewGuid(), bulkId, gateway.ContactId);

                // The extra header names the existing bulk, so processing is expected to add to it
                // rather than create a new one.
                gateway.Program.IncomingManager.ProcessEmail(
                    TestGateway.Drop(gateway.MailBox.Incoming, BulkMail(gateway, "X-PELDEBEX-BulkEmailId: " + bulkId + "\n")));

                // Still only one bulk row.
                Assert.Equal(1L, gateway.Count("select count(*) from BulkEmails"));
                // Ann is skipped, so the only copy made is Bob's.
                Assert.Equal("bob@example.net", Outgoing(gateway).Single().To.Single());
                // Bob gets exactly one row under the reused bulk.
                Assert.Equal(1L, gateway.Count("select count(*) from BulkEmailsSent where BulkEmailId = @p0 and EntityId = @p1", bulkId, OtherId));
            }
        }

        /// <summary>Ann's copy sent (captured as EmailDelivery does), then bounced by the gateway's own report, then replied to.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BulkTrackingMarksTheSentCopyTheBounceAndTheReply(bool byThreadIndex)
        {
            using (var gateway = new TestGateway())
            {
                var program = gateway.Program;
                program.IncomingManager.ProcessEmail(TestGateway.Drop(gateway.MailBox.Incoming, BulkMail(gateway)));
                // Ann's copy is picked by its single recipient. The bounce and the reply below
                // both refer to it.
                var copy = Directory.GetFiles(gateway.MailBox.Outgoing, "*.eml").Single(f => new MailMessage(f).To.Single() == TestGateway.ContactAddress);
                var mail = new MailMessage(copy);
                // Counts Ann's row under an extra condition, so each check below yields 1 only
                // when that condition holds for her row.
                Func<string, long> sent = where => gateway.Count("select count(*) from BulkEmailsSent where Id = @p0 and " + where, mail.BulkEmailItemId);

                // The header is added before the capture manager processes the copy. Capture is
                // then expected to mark the row as sent out, no longer pending, and linked to the
                // stored email.
                program.CaptureOutgoing.AddHeader(copy);
                program.CaptureManager.ProcessEmail(copy);
                Assert.Equal(1L, sent("IsSendOut = 1 and IsPending = 0 and EmailId = (select Id from Emails where Subject = 'Offer for Ann')"));
                Assert.Equal(1L, sent("IsReply = 0"));

                // This writes a delivery failure report into Incoming. Processing that report is
                // expected to turn IsSendOut off again.
                program.EmailSendingImpl.SendFailedDeliveryNotify(copy, "Mailbox full");
                var report = Directory.GetFiles(gateway.MailBox.Incoming, "*.eml").Single();
                program.IncomingManager.ProcessEmail(report);
                Assert.Equal(1L, sent("IsSendOut = 0"));

                // A reply's Thread-Index: the copy's ThreadId bytes with five more appended,
                // encoded as Base64 again, so an index of N bytes becomes N+5. The other case
                // matches the reply through In-Reply-To instead.
                var extra = Convert.ToBase64String(Convert.FromBase64String(mail.ThreadId).Concat(new byte[] { 1, 2, 3, 4, 5 }).ToArray());
                var reply = TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Re: Offer for Ann", "Thanks", "X-PELDEBEX-XFrom: " + TestGateway.UserAddress,
                    byThreadIndex ? "Thread-Index: " + extra : "In-Reply-To: <" + mail.MessageId + ">");
                program.IncomingManager.ProcessEmail(TestGateway.Drop(gateway.MailBox.Incoming, reply));
                // Either way of linking the reply is expected to mark the row as a reply.
                Assert.Equal(1L, sent("IsReply = 1"));
            }
        }
    }
}
