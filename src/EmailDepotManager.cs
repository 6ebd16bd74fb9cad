/*
 * Stores an incoming gateway mail message through a file transfer client created for "Email".
 * DepotEmail skips unknown messages that are not project mail. It saves the body without
 * attachments to a temp .eml file and writes file attachments that are not BMP or JPEG images to a
 * temp folder. It then uploads the message's own file, the preview and each attachment, and
 * records the returned ids on the message. Database exceptions are wrapped as DepotEmailException
 * and all others as InvalidEmailException, while a finally block removes the temp files.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Project.Interface;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class EmailDepotManager : IEmailDepotManager
    {
        private readonly ILogger Logger;
        private readonly ILocalFileTransferClient fileTransferClient;

        public EmailDepotManager(IFileTransferServer fileTransferServer)
        {
            this.Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
            this.fileTransferClient = new FileTransferClient(fileTransferServer, "Email");
        }

        public void DepotEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // Unknown messages are dropped silently unless their type is ProjectMail.
            if (gatewayMailMessage.IsUnknown && gatewayMailMessage.Type != EmailType.ProjectMail) return;

            // The first relation, if there is one, owns every upload below; without relations the
            // owner stays null.
            Entity Owner = gatewayMailMessage.HasRelations ?
                new Entity(gatewayMailMessage.Relations[0].ContactType, gatewayMailMessage.Relations[0].ContactId) :
                null;

            IList<(IAttachment, string)> savedAttachments = new List<(IAttachment, string)>();
            string filename = null;

            try
            {
                // filename is set first so the finally block can tell whether cleanup is needed;
                // if this call throws, filename stays null and nothing is deleted.
                filename = Disk.GetTempFileNameWithFullPath("Email", ".eml");
                bool hasSaved = gatewayMailMessage.SaveWithoutAttachment(filename);
                gatewayMailMessage.GetHtmlAndRelatedFilesInMemory("");

                _ = gatewayMailMessage.HasAttachment;

                // Only when the attachment-free copy was saved are attachments extracted and the
                // preview and attachments uploaded; otherwise only the message's own file goes up.
                if (hasSaved)
                {
                    foreach (var attachment in gatewayMailMessage.Attachments)
                    {
                        string contentType = attachment.ContentType;

                        //Attachments other than injecting image
                        if (contentType != "image/bmp" && contentType != "image/jpeg" && attachment.IsFileAttachment)
                        {
                            var tmpFolder = Disk.GetTempFolder("Email");
                            Directory.CreateDirectory(tmpFolder);

                            // A blank returned path means nothing was written, so that attachment
                            // is neither uploaded nor cleaned up.
                            var filePath = attachment.SaveToFolder(tmpFolder, true);
                            if (!string.IsNullOrWhiteSpace(filePath))
                            {
                                savedAttachments.Add((attachment, filePath));
                            }
                        }
                    }
                }

                string emlFileName = gatewayMailMessage.Filename;
                // Subjects longer than 64 characters are cut to their first 63, so a 100-character
                // subject keeps indexes 0 to 62, while one of exactly 64 passes whole; ".eml" is
                // appended to the formatted result to form the upload name.
                string subject = Format.FormatSubject(
                    gatewayMailMessage.Subject.Length > 64 ?
                    gatewayMailMessage.Subject.Substring(0, 63) :
                    gatewayMailMessage.Subject, gatewayMailMessage.Size, true) + ".eml";

                if (gatewayMailMessage.HasRelations)
                {
                    Owner = new Entity(gatewayMailMessage.Relations[0].ContactType, gatewayMailMessage.Relations[0].ContactId);
                }
                TransferFileInfo fileInfo = new TransferFileInfo(emlFileName, subject, Owner, BinaryFileUploadType.SaveAndDelete);

                // The message's own file is uploaded with SaveAndDelete, and the returned id
                // becomes the message's BinaryFileId.
                gatewayMailMessage.BinaryFileId = fileTransferClient.UploadFile(fileInfo);

                if (hasSaved)
                {
                    // The temp .eml saved without attachments is uploaded as the preview file.
                    fileInfo = new TransferFileInfo(filename, null, Owner, BinaryFileUploadType.PreviewFile);
                    gatewayMailMessage.PreviewFileId = fileTransferClient.UploadFile(fileInfo);

                    //Upload the real attachments
                    for (int i = 0; i < savedAttachments.Count; i++)
                    {
                        var savedAttachment = savedAttachments[i];
                        IAttachment attachment = savedAttachment.Item1;
                        // Each attachment is uploaded as an EmailTempFile, and its id is recorded
                        // with the attachment's original name and size.
                        fileInfo = new TransferFileInfo(savedAttachment.Item2, null, Owner, BinaryFileUploadType.EmailTempFile);
                        var id = fileTransferClient.UploadFile(fileInfo);

                        gatewayMailMessage.EmailAttachments.Add(new EmailAttachmentMsg
                        {
                            Name = attachment.Filename,
                            Size = attachment.Size,
                            BinaryFileId = id,
                        });
                    }
                }
            }
            catch (DatabaseException ex)
            {
                throw new DepotEmailException(
                UtilsPhrase.Instance[UtilsPhrase.CreateEmail], ex);
            }
            catch (ServerCluster.CustomException.DatabaseException ex)
            {
                throw new DepotEmailException(
                UtilsPhrase.Instance[UtilsPhrase.CreateEmail], ex);
            }
            catch (Exception ex)
            {
                // Any exception other than the two DatabaseException types, including I/O
                // failures, is rethrown as InvalidEmailException with the original as inner
                // exception.
                throw new InvalidEmailException(
                UtilsPhrase.Instance[UtilsPhrase.CreateEmail], ex);
            }
            finally
            {
                if (filename != null)
                {
                    Disk.SafeDelete(filename);

                    foreach (var savedAttachment in savedAttachments)
                    {
                        var path = savedAttachment.Item2;
                        try
                        {
                            // This empties the whole folder holding the attachment, not just the
                            // saved file; errors are only logged so the remaining folders are
                            // still tried and no exception escapes the finally block.
                            Disk.DeleteAllFiles(Path.GetDirectoryName(path), true);

                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Failed to delete temp email files, the path is: {path}", path);
                        }
                    }
                }
            }
        }
    }
}
