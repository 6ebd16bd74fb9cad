/*
 * Tests what the gateway does with a mail in Incoming: storing it with its files in the file
 * depot, relations, new-item rows and an EmailNew notice; reusing a stored email for a second
 * user; moving unstorable mail to Unknown, Invalid or Exceptions; relating project and BBL mail;
 * and applying calendar replies and cancellations. Some tests start the gateway and wait for the
 * file to leave Incoming. Others run ProcessEmail on the test thread through Process. Notices are
 * checked in the log, in the "Message <type> to [<ids>]" lines MessageServerLog writes.
 */
using System;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Email.Gateway;
using Xunit;

namespace EmailGateway.Tests
{
    public class IncomingMailTests
    {
        /// <summary>
        /// Names the user's address as X-PELDEBEX-XFrom. Most mails in this class carry it.
        /// </summary>
        private const string XFrom = "X-PELDEBEX-XFrom: " + TestGateway.UserAddress;

        [Fact]
        public void KnownUsersMailIsStoredWithFilesRelationTimelineAndNotice()
        {
            using (var gateway = new TestGateway())
            {
                // Start makes the gateway pick the file up on its own, so the test waits for the
                // file to leave Incoming.
                gateway.Start();
                var file = TestGateway.Drop(gateway.MailBox.Incoming, WithPart(TestGateway.ContactAddress, TestGateway.UserAddress,
                    "Quarterly figures", "Content-Type: text/plain; name=notes.txt\nContent-Disposition: attachment; filename=notes.txt",
                    "the notes", XFrom));
                Assert.True(TestGateway.WaitFor(() => !File.Exists(file)));

                var emailId = (string)gateway.Sql("select Id from Emails where Subject = 'Quarterly figures'");
                Assert.NotNull(emailId);
                var depot = Path.Combine(gateway.Root, "FileDepot");
                // Both the mail file and its preview are kept in the depot as .eml files named by
                // their ids.
                foreach (var column in new[] { "BinaryFileId", "PreviewFileId" })
                {
                    var id = gateway.Sql("select " + column + " from Emails where Id = @p0", emailId);
                    Assert.True(File.Exists(Path.Combine(depot, id + ".eml")), column);
                }
                // The attachment is stored on its own, keeping its .txt extension.
                var attachment = gateway.Sql("select BinaryFileId from EmailAttachments where EmailId = @p0 and Name = 'notes.txt'", emailId);
                Assert.Equal("the notes", File.ReadAllText(Path.Combine(depot, attachment + ".txt")).Trim());
                // The contact who sent the mail is related to it in the In direction.
                Assert.Equal(1L, gateway.Count("select count(*) from ItemRelations where LeftType = 'Contact' and LeftId = @p0 "
                    + "and RightType = 'Email' and RightId = @p1 and Direction = 'In'", gateway.ContactId, emailId));
                // The user gets a new-item row that is marked known and unread.
                Assert.Equal(1L, gateway.Count("select count(*) from ItemsNew where ItemId = @p0 and UserId = @p1 and Direction = 'In' "
                    + "and IsKnown = 1 and IsRead = 0", emailId, gateway.UserId));
                // Waits for a log line that names both the user and the new email's id, with a
                // limit of 5.
                Assert.True(TestGateway.WaitFor(() => TestGateway.Log.Lines.Any(line =>
                    line.Contains("Message EmailNew to [" + gateway.UserId + "]") && line.Contains(emailId)), 5));
            }
        }

        [Fact]
        public void GroupMailReusesTheStoredEmailForTheSecondUser()
        {
            using (var gateway = new TestGateway())
            {
                var other = Guid.NewGuid();
                // A second user with a default address, so the same mail reaches two known users.
                gateway.Sql("insert into Users (Id, ContactId, Name) values (@p0, @p1, 'Other')", other, Guid.NewGuid());
                gateway.Sql("insert into EmailAddresses (EntityId, Email, IsDefault) values (@p0, 'other@example.com', 1)", other);
                gateway.Start();
                var mail = TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress + ", other@example.com", "Team news");
                // The same text with a different X-PELDEBEX-UserId per copy, one for each user's
                // mailbox.
                var first = TestGateway.Drop(gateway.MailBox.Incoming, "X-PELDEBEX-UserId: " + gateway.UserId + "\n" + mail);
                Assert.True(TestGateway.WaitFor(() => !File.Exists(first)));
                var emailId = (string)gateway.Sql("select Id from Emails");
                Assert.Equal(gateway.UserId.ToString(), gateway.Sql("select OwnerId from Emails"));
                // The number of depot files is noted here so that the second pass can be checked
                // for adding none.
                var depotFiles = Directory.GetFiles(Path.Combine(gateway.Root, "FileDepot")).Length;

                var second = TestGateway.Drop(gateway.MailBox.Incoming, "X-PELDEBEX-UserId: " + other + "\n" + mail);
                Assert.True(TestGateway.WaitFor(() => !File.Exists(second)));

                // No second Emails row and no new depot files: the stored email is reused.
                Assert.Equal(1L, gateway.Count("select count(*) from Emails"));
                Assert.Equal(depotFiles, Directory.GetFiles(Path.Combine(gateway.Root, "FileDepot")).Length);
                // The second user gets a new-item row of their own for the same email.
                Assert.Equal(1L, gateway.Count("select count(*) from ItemsNew where ItemId = @p0 and UserId = @p1", emailId, other));
                // Held by two users now, so the owner is cleared.
                Assert.Equal(Guid.Empty.ToString(), gateway.Sql("select OwnerId from Emails"));
                Assert.True(TestGateway.WaitFor(() => TestGateway.Log.Lines.Any(line =>
                    line.Contains("Message EmailNew to [" + other + "]") && line.Contains(emailId)), 5));
            }
        }

        [Theory]
        [InlineData("unknown", "Unknown")]
        [InlineData("invalid", "Invalid")]
        [InlineData("unreadable", "Exceptions")]
        public void MailThatIsNotStoredLeavesIncomingForItsFolder(string kind, string folder)
        {
            using (var gateway = new TestGateway(settings =>
            {
                if (kind == "invalid")
                {
                    // The depot setting names a file, so every upload of the depot step fails.
                    Directory.CreateDirectory(settings["MailRoot"]);
                    // MailRoot is created first because the file is written inside it before the
                    // gateway starts.
                    File.WriteAllText(settings["FileDepot"] = Path.Combine(settings["MailRoot"], "depot.txt"), "not a folder");
                }
            }))
            {
                // Strangers' addresses give Unknown and three zero characters give Exceptions. A
                // normal mail only reaches Invalid here because the depot upload fails.
                var text = kind == "unknown" ? TestGateway.Mail("stranger@example.net", "nobody@example.net", "Hi")
                    : kind == "unreadable" ? "\0\0\0"
                    : TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Hi", "Hello", XFrom);
                gateway.Start();
                var file = TestGateway.Drop(gateway.MailBox.Incoming, text);
                Assert.True(TestGateway.WaitFor(() => !File.Exists(file)));

                Assert.Equal(0L, gateway.Count("select count(*) from Emails"));
                // The file is expected in exactly one of the three folders and absent from the
                // other two.
                foreach (var other in new[] { "Unknown", "Invalid", "Exceptions" })
                {
                    Assert.Equal(other == folder, File.Exists(Path.Combine(gateway.Root, "Mail", other, Path.GetFileName(file))));
                }
            }
        }

        [Fact]
        public void ProjectAndBblMailAreRelatedToTheirProjectsAndClientContact()
        {
            using (var gateway = new TestGateway())
            {
                Guid project = Guid.NewGuid(), bblProject = Guid.NewGuid();
                gateway.Sql("insert into Projects (Id, TicketId, Name) values (@p0, 'VFCP-123', 'Project')", project);
                gateway.Sql("insert into BBLProjects (BBLName, ProjectId) values ('BBL-42', @p0)", bblProject);
                // Links the user to client C-7, which the BBL mail's subject names in brackets.
                gateway.Sql("insert into UserClients (UserId, ClientId) values (@p0, 'C-7')", gateway.UserId);

                var projectMail = Process(gateway, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "[VFCP-123] Status", "Hello", XFrom));
                var bblMail = Process(gateway, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "BBL-42 survey [C-7]", "Hello", XFrom));

                const string relation = "select count(*) from ItemRelations where LeftType = @p0 and LeftId = @p1 and RightType = 'Email' and RightId = @p2";
                // A ticket in the subject relates the mail to a ProjectFolder, while the BBL name
                // relates it to a Project.
                Assert.Equal(1L, gateway.Count(relation, "ProjectFolder", project, projectMail));
                Assert.Equal(1L, gateway.Count(relation, "Project", bblProject, bblMail));
                // The [C-7] client in the subject also relates the BBL mail to the user's own
                // contact.
                Assert.Equal(1L, gateway.Count(relation, "Contact", gateway.UserContactId, bblMail));
            }
        }

        [Fact]
        public void AttendeeReplyUpdatesTheMeetingAndNotifiesSubscribersAndCancelSetsItsStatus()
        {
            using (var gateway = new TestGateway())
            {
                // Only MessageDeliver is started. Both mails below go through Process on the test
                // thread.
                gateway.Program.MessageDeliver.Start();
                Guid calendar = Guid.NewGuid(), subscriber = Guid.NewGuid();
                var uid = Guid.NewGuid().ToString("N");
                // The calendar row's UID ties it to the iCalendar parts below. The contact starts
                // out as a participant with status NeedsAction.
                gateway.Sql("insert into Calendars (Id, OwnerId, CreatedBy, Organizer, UID, MeetingStatus) values (@p0, @p1, @p1, @p2, @p3, 'None')",
                    calendar, gateway.UserId, TestGateway.UserAddress, uid);
                gateway.Sql("insert into CalendarParticipants (CalendarId, Email, Status) values (@p0, @p1, 'NeedsAction')", calendar, TestGateway.ContactAddress);
                gateway.Sql("insert into CalendarSubscribers (OwnerId, UserId) values (@p0, @p1)", gateway.UserId, subscriber);

                // The attendee's answer reaches the organizer's mailbox.
                Process(gateway, WithPart(TestGateway.ContactAddress, TestGateway.UserAddress, "Accepted: Review",
                    "Content-Type: text/calendar; charset=utf-8; method=REPLY", Calendar("REPLY", uid, "ACCEPTED"), XFrom));
                Assert.Equal("Accepted", gateway.Sql("select Status from CalendarParticipants where CalendarId = @p0", calendar));
                // The notice lists the subscriber first, then the owner.
                Assert.True(TestGateway.WaitFor(() =>
                    TestGateway.Log.Contains("Message CalendarRecordChanged to [" + subscriber + ", " + gateway.UserId + "]"), 5));

                // The organizer's cancellation, captured from the sent mail.
                Process(gateway, WithPart(TestGateway.UserAddress, TestGateway.ContactAddress, "Cancelled: Review",
                    "Content-Type: text/calendar; charset=utf-8; method=CANCEL", Calendar("CANCEL", uid, "NEEDS-ACTION"), XFrom, "X-PELDEBEX-XOrigin: O"));
                // The cancellation also carries X-PELDEBEX-XOrigin, and is expected to set the
                // meeting status on the calendar row.
                Assert.Equal("Cancelled", gateway.Sql("select MeetingStatus from Calendars where Id = @p0", calendar));
            }
        }

        /// <summary>Runs the incoming manager on the mail (no observer running) and returns the stored email id.</summary>
        private static Guid Process(TestGateway gateway, string text)
        {
            // Written to a folder outside Incoming, so only this call handles it.
            var file = TestGateway.Drop(Path.Combine(gateway.Root, "in"), text);
            var message = gateway.Program.IncomingManager.ProcessEmail(file);
            Assert.False(File.Exists(file));
            // A non-empty EmailId shows that the mail was stored.
            Assert.NotEqual(Guid.Empty, message.EmailId);
            return message.EmailId;
        }

        /// <summary>
        /// One VEVENT with the user as organizer and the contact as the only attendee. PARTSTAT is
        /// the attendee's answer, and the lines are joined with bare newlines.
        /// </summary>
        private static string Calendar(string method, string uid, string partStat) =>
            "BEGIN:VCALENDAR\nVERSION:2.0\nMETHOD:" + method + "\nBEGIN:VEVENT\nUID:" + uid + "\nORGANIZER:mailto:" + TestGateway.UserAddress
            + "\nATTENDEE;PARTSTAT=" + partStat + ":mailto:" + TestGateway.ContactAddress + "\nEND:VEVENT\nEND:VCALENDAR";

        /// <summary>A multipart/mixed mail: a plain text body and one more part with the given headers and content.</summary>
        private static string WithPart(string from, string to, string subject, string partHeaders, string content, params string[] headers)
        {
            var mail = TestGateway.Mail(from, to, subject, "Hello", headers);
            // Keeps the headers up to the MIME-Version line that Mail writes and rebuilds the body
            // as multipart. Substring throws if that line is missing.
            var head = mail.Substring(0, mail.IndexOf("MIME-Version:", StringComparison.Ordinal));
            return head + "MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"b1\"\n\n--b1\nContent-Type: text/plain; charset=utf-8\n\nHello\n--b1\n"
                + partHeaders + "\n\n" + content + "\n--b1--\n";
        }
    }
}
