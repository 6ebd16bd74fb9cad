/*
 * Tests the admin side of the gateway's mail folders and how client uploads are routed, each test
 * inside its own TestGateway that is disposed at the end. The first test drops mails into the
 * Invalid, Exception and Unknown folders. It then checks that the invalid-email service lists them
 * with their header fields, deletes one, and moves the others back to Incoming, where PELDEBEX
 * headers take the place of the relay's own. The second test uploads one file through the upload
 * server and checks which Mail subfolder its name sends it to.
 */
using System;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using Xunit;

namespace EmailGateway.Tests
{
    public class AdminTests
    {
        [Fact]
        public void InvalidMailIsListedDeletedAndReProcessedWithItsOriginalHeaders()
        {
            using (var gateway = new TestGateway())
            {
                var box = gateway.MailBox;
                var service = gateway.Program.InvalidEmailService;
                // The mail's own From and To belong to a relay. The PELDEBEX headers carry the
                // sender, recipient and Message-ID that re-processing is expected to put back.
                var invalid = TestGateway.Drop(box.Invalid, TestGateway.Mail("Relay <relay@example.net>", "archive@example.net", "Rewritten", "Hello",
                    "PELDEBEXFrom: Contact <" + TestGateway.ContactAddress + ">", "PELDEBEXTo: " + TestGateway.UserAddress,
                    "PELDEBEXMessageID: <original@example.org>"), "invalid.eml");
                var failed = TestGateway.Drop(box.Exception, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Failed"), "failed.eml");
                var unknown = TestGateway.Drop(box.Unknown, TestGateway.Mail("stranger@example.net", "nobody@example.net", "Unknown"), "unknown.eml");
                // A file without the .eml extension. The list below holds exactly three entries,
                // so this file is expected to be left out.
                TestGateway.Drop(box.Unknown, "not a mail file", "notes.txt");

                // The expected order is Invalid, then Exception, then Unknown, which follows the
                // folders the three mails were dropped into.
                var all = service.LoadAll();
                Assert.Equal(new[] { invalid, failed, unknown }, all.Select(e => e.FullPath));
                Assert.Equal(new[] { "Rewritten", "Failed", "Unknown" }, all.Select(e => e.Subject));
                Assert.Equal(new[] { "Relay (relay@example.net)", TestGateway.ContactAddress, "stranger@example.net" }, all.Select(e => e.From));
                Assert.Equal(new[] { "archive@example.net", TestGateway.UserAddress, "nobody@example.net" }, all.Select(e => e.To));

                // Delete removes the file itself from the Unknown folder.
                service.Delete(unknown);
                Assert.False(File.Exists(unknown));

                // Re-processing moves each file under its own name into Incoming, so the source
                // files are gone afterwards.
                service.ReProcess(invalid);
                service.ReProcess(failed);
                Assert.False(File.Exists(invalid));
                Assert.False(File.Exists(failed));
                // The restored mail takes its From, recipients and Message-ID from PELDEBEXFrom,
                // PELDEBEXTo and PELDEBEXMessageID, and the PELDEBEXFrom header itself is dropped.
                var restored = new PELDEBEX.Utils.Mail.MailMessage(Path.Combine(box.Incoming, "invalid.eml"));
                Assert.Equal(TestGateway.ContactAddress, restored.FromAddress);
                Assert.Equal(new[] { TestGateway.UserAddress }, restored.RecipientAddresses);
                Assert.Equal("original@example.org", restored.MessageId);
                Assert.Null(restored.GetHeader("PELDEBEXFrom"));
                // Without PELDEBEX headers the mail keeps its own.
                var kept = new PELDEBEX.Utils.Mail.MailMessage(Path.Combine(box.Incoming, "failed.eml"));
                Assert.Equal(TestGateway.ContactAddress, kept.FromAddress);
                Assert.Equal("Failed", kept.Subject);
                // Both files were moved and the unknown mail was deleted, so nothing is left to
                // list.
                Assert.Empty(service.LoadAll());

                // A name already in Incoming cannot be moved there.
                var again = TestGateway.Drop(box.Invalid, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Again"), "failed.eml");
                // The move fails with ApplicationException, and the source file stays where it was
                // in Invalid.
                Assert.Throws<ApplicationException>(() => service.ReProcess(again));
                Assert.True(File.Exists(again));
            }
        }

        /// <summary>
        /// Each name maps to one folder: a plain .eml goes to Outgoing, .received.eml to Incoming,
        /// .zip to Sync, a GUID-named .tmp to Import and any other .tmp to Incoming.
        /// </summary>
        [Theory]
        [InlineData("mail.eml", "Outgoing")]
        [InlineData("mail.received.eml", "Incoming")]
        [InlineData("batch.zip", "Sync")]
        [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e.tmp", "Import")]
        [InlineData("upload.part.tmp", "Incoming")]
        public void ClientUploadsAreRoutedByTheirName(string name, string folder)
        {
            using (var gateway = new TestGateway())
            {
                // The source file lies outside the Mail tree, in an upload folder under the
                // gateway root.
                var local = TestGateway.Drop(Path.Combine(gateway.Root, "upload"), TestGateway.Mail(TestGateway.UserAddress, TestGateway.ContactAddress, "Upload"), name);

                // With SaveAndDelete and the category "Email", the file is expected to appear
                // exactly once under Mail, with its name unchanged.
                gateway.Program.UploadServer.UploadFile(new TransferFileInfo(local, null, null, BinaryFileUploadType.SaveAndDelete), "Email");

                var mail = Path.Combine(gateway.Root, "Mail");
                // The search covers all subfolders, so the test finds the file wherever the
                // routing put it.
                var placed = Directory.GetFiles(mail, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) == name).ToList();
                Assert.Single(placed);
                var parent = Path.GetDirectoryName(placed[0]);
                // Import adds one more folder level, named by a GUID. The check goes up past that
                // level before it compares the parent folder.
                if (folder == "Import")
                {
                    // Each archive gets a folder of its own under Import.
                    Assert.True(Guid.TryParse(Path.GetFileName(parent), out _));
                    parent = Path.GetDirectoryName(parent);
                }
                Assert.Equal(Path.Combine(mail, folder), parent);
                // Nothing may be left in the Client folder once the upload has been routed.
                Assert.Empty(Directory.GetFileSystemEntries(gateway.MailBox.Client));
            }
        }
    }
}
