using System;
using System.IO;
using System.Linq;
using System.Text;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.ServerCluster.Email.Item;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace EmailGateway.Tests
{
    public class SendingTests
    {
        private static MailMessage Queued(TestGateway gateway) =>
            new MailMessage(Directory.GetFiles(gateway.MailBox.Outgoing, "*.eml").Single());

        [Theory]
        [InlineData("Disk almost full", false)]
        [InlineData(null, true)]
        public void NotificationEmailIsQueuedInOutgoing(string subject, bool html)
        {
            using (var gateway = new TestGateway())
            {
                gateway.Program.EmailSendingImpl.SendNotificationEmail(TestGateway.UserAddress, TestGateway.ContactAddress, subject, "<b>Check</b>", html);

                var mail = Queued(gateway);
                Assert.Equal(TestGateway.UserAddress, mail.FromAddress);
                Assert.Equal(TestGateway.ContactAddress, mail.To.Single());
                Assert.Equal(subject ?? "CalnoRix Alert", mail.Subject);
                Assert.Equal("<b>Check</b>", (html ? mail.BodyHtmlText : mail.BodyPlainText).Trim());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShortMailIsQueuedWithItsAttachmentFromTheDepot(bool asMessageEvent)
        {
            using (var gateway = new TestGateway())
            {
                var local = Path.Combine(gateway.Root, "report.pdf");
                File.WriteAllText(local, "PDF-DATA");
                var depot = new FileTransferServer(new FileDepotStorageManager(Path.Combine(gateway.Root, "FileDepot")));
                var fileId = new FileTransferClient(depot, "Email").UploadFile(new TransferFileInfo(local, "report.pdf", null, BinaryFileUploadType.SaveAndDelete));
                var shortMail = new MailMsgShort
                {
                    From = TestGateway.UserAddress, To = TestGateway.ContactAddress, Subject = "Your report", Body = "Attached.",
                    EmailBodyType = EmailBodyType.PlainText,
                    Attachments = { new MailMsgAttachment { BinaryFileId = fileId, FileType = OutgoingEmailAttachmentType.Attachment } }
                };

                if (asMessageEvent)
                {
                    gateway.Program.EmailSendingImpl.Send(new MessageEventArgs(MessageType.EmailNew, shortMail));
                }
                else
                {
                    gateway.Program.EmailSendingImpl.Send(shortMail);
                }

                var mail = Queued(gateway);
                Assert.Equal(TestGateway.UserAddress, mail.FromAddress);
                Assert.Equal(TestGateway.ContactAddress, mail.To.Single());
                Assert.Equal("Your report", mail.Subject);
                Assert.Equal("Attached.", mail.BodyPlainText.Trim());
                var attachment = mail.Attachments.Single();
                Assert.Equal("Attachment1.pdf", attachment.Filename);
                Assert.Equal("PDF-DATA", Encoding.UTF8.GetString(attachment.GetData()));
            }
        }

        [Fact]
        public void GatewayMessageIsQueuedAndCanBeMovedToUnDelivered()
        {
            using (var gateway = new TestGateway())
            {
                var draft = TestGateway.Drop(gateway.Root, TestGateway.Mail(TestGateway.UserAddress, TestGateway.ContactAddress, "Draft"));
                var sending = gateway.Program.EmailSendingImpl;
                sending.Send(new GatewayMailMessage(draft));
                var queued = Directory.GetFiles(gateway.MailBox.Outgoing, "*.eml").Single();
                Assert.Equal("Draft", new MailMessage(queued).Subject);

                sending.MoveToUnDeliverableFolder(queued);

                Assert.False(File.Exists(queued));
                Assert.True(File.Exists(Path.Combine(gateway.MailBox.UnDeliverable, Path.GetFileName(queued))));
            }
        }
    }
}
