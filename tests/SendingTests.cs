/*
 * Checks that outgoing mail lands as a single .eml file in the mailbox's Outgoing folder. One test
 * covers the plain notification path. The other covers the path that turns a short mail record
 * into a full mail, with attachments pulled from the file depot. Each test builds its own
 * TestGateway but never starts it. It calls the sending code directly, then parses the queued file
 * and compares sender, recipient, subject, body and attachments.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.ServerCluster.Email.Item;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace EmailGateway.Tests
{
    public class SendingTests
    {
        /// <summary>
        /// Single throws when Outgoing holds no .eml file or more than one, so every caller also
        /// proves that exactly one mail was queued.
        /// </summary>
        private static MailMessage Queued(TestGateway gateway) =>
            new MailMessage(Directory.GetFiles(gateway.MailBox.Outgoing, "*.eml").Single());

        [Fact]
        public void NotificationEmailIsQueuedInOutgoing()
        {
            using (var gateway = new TestGateway())
            {
                // With null passed as the third argument, the test expects the fixed subject
                // checked below and the HTML body unchanged.
                gateway.Program.EmailSendingImpl.SendNotificationEmail(TestGateway.UserAddress, TestGateway.ContactAddress, null, "<b>Check</b>", true);

                var mail = Queued(gateway);
                Assert.Equal(TestGateway.UserAddress, mail.FromAddress);
                Assert.Equal(TestGateway.ContactAddress, mail.To.Single());
                Assert.Equal("CalnoRix Alert", mail.Subject);
                Assert.Equal("<b>Check</b>", mail.BodyHtmlText.Trim());
            }
        }

        [Fact]
        public void ShortMailIsQueuedWithItsAttachmentFromTheDepot()
        {
            using (var gateway = new TestGateway())
            {
                // The depot server works over the same FileDepot folder the gateway was configured
                // with, so files uploaded here can be read by the sending code.
                var depot = new FileTransferServer(new FileDepotStorageManager(Path.Combine(gateway.Root, "FileDepot")));
                Guid Upload(string name, string text)
                {
                    var local = Path.Combine(gateway.Root, name);
                    File.WriteAllText(local, text);
                    // Returns the depot file id that an attachment entry points at.
                    return new FileTransferClient(depot, "Email").UploadFile(new TransferFileInfo(local, name, null, BinaryFileUploadType.SaveAndDelete));
                }
                var shortMail = new MailMsgShort
                {
                    From = TestGateway.UserAddress, To = TestGateway.ContactAddress, Subject = "Your report", Body = "Attached.",
                    EmailBodyType = EmailBodyType.PlainText,
                    Attachments =
                    {
                        new MailMsgAttachment { BinaryFileId = Upload("report.pdf", "PDF-DATA"), FileType = OutgoingEmailAttachmentType.Attachment },
                        new MailMsgAttachment { BinaryFileId = Upload("logo.png", "LOGO"), FileType = OutgoingEmailAttachmentType.Inline },
                        new MailMsgAttachment { BinaryFileId = Upload("sign.png", "SIGN"), FileType = OutgoingEmailAttachmentType.Inline }
                    }
                };
                // A file of another job in the shared temp folder is left alone.
                var other = Path.Combine(Disk.GetTempFolder(), Guid.NewGuid() + ".tmp");
                // The file is written before sending and checked right after, so the send must not
                // clear the whole temp folder.
                File.WriteAllText(other, "busy");

                gateway.Program.EmailSendingImpl.Send(new MessageEventArgs(MessageType.EmailNew, shortMail));
                Assert.True(File.Exists(other));
                File.Delete(other);

                var mail = Queued(gateway);
                Assert.Equal(TestGateway.UserAddress, mail.FromAddress);
                Assert.Equal(TestGateway.ContactAddress, mail.To.Single());
                Assert.Equal("Your report", mail.Subject);
                Assert.Equal("Attached.", mail.BodyPlainText.Trim());
                // Order and content are checked together. The regular attachment is expected to be
                // numbered and keep its extension, and both inline images are expected under the
                // same name, each with its own bytes.
                Assert.Equal(new[] { "Attachment1.pdf:PDF-DATA", "Inline.png:LOGO", "Inline.png:SIGN" },
                    mail.Attachments.Select(a => a.Filename + ":" + Encoding.UTF8.GetString(a.GetData())));
            }
        }
    }
}
