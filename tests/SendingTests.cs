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

        [Fact]
        public void NotificationEmailIsQueuedInOutgoing()
        {
            using (var gateway = new TestGateway())
            {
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

                gateway.Program.EmailSendingImpl.Send(new MessageEventArgs(MessageType.EmailNew, shortMail));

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
    }
}
