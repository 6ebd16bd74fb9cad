/*
 * Imports a user's uploaded archive of emails. The archive is named after the user id with a .tmp
 * extension. It is renamed to _tmp to claim it, extracted into a new GUID-named folder under
 * Import, and each extracted file is then run through the email processor manager. Progress
 * records and batches of processed client records are sent to the user through the client notify
 * queue. The ImportManager entry acts as the cancel flag that is checked between emails. Any
 * failure is logged here and not rethrown to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Zip;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class ImportProcessor : IImportProcessor
    {
        private static readonly ILogger logger = Utils.Common.AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);


        private readonly IEmailGatewaySettings emailGatewaySettings;
        private readonly IEmailProcessorManager emailProcessorManager;
        private readonly IMailBox mailBox;
        private readonly IMessageDeliver messageDeliver;

        public ImportProcessor(IEmailProcessorManager emailProcessorManager,
            IMessageDeliver messageDeliver,
            IEmailGatewaySettings emailGatewaySettings,
            IMailBox mailBox)
        {
            this.emailProcessorManager = emailProcessorManager;
            this.messageDeliver = messageDeliver;
            this.mailBox = mailBox;
            this.emailGatewaySettings = emailGatewaySettings;
        }

        /// <summary>
        /// A file name that is not a GUID makes Guid.Parse throw before the rename. The outer catch
        /// then logs it, and the file keeps its .tmp name.
        /// </summary>
        public void ProcessEmail(string file)
        {
            try
            {
                var oldName = file;
                if (Path.GetExtension(file) != ".tmp")
                {
                    return;
                }

                var userId = Guid.Parse(Path.GetFileNameWithoutExtension(file));
                // After the rename, the observer's *.tmp scan no longer matches this archive. The
                // variable file now holds the _tmp path, which is the one used for extraction,
                // deletion and the final error log.
                file = file.Replace(".tmp", "_tmp");
                File.Move(oldName, file);
                //Extract file to relevant directory
                string path = Path.Combine(mailBox.Import, Guid.NewGuid().ToString());
                // The task is registered before extraction, so a cancel sent while the archive is
                // being extracted stops the import before its first file.
                ImportManager.Instance.AddTask(userId, path);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Every extraction status that is handled produces an ArchiveUploading record
                // whose Successful field holds the current count. Only the Complete status marks
                // it complete, and any other status sends nothing. Progress<T> runs this handler
                // asynchronously, so a record can arrive after ExtractToDirectory has returned.
                var progress = new Progress<AsyncRequestProgress>(progress =>
                {

                    if (progress.Status == AsyncRequestStatus.Uploading)
                    {
                        var importProgressRecordUpload = new EmailImportProgressRecord()
                        {
                            EmailImportProgressRecordType = EmailImportProgressRecordType.ArchiveUploading,
                            Total = progress.Total,
                            Message = "Extracting your archive...",
                            Complete = false,
                            Failed = 0,
                            Successful = progress.Current
                        };
                        SendResult(userId, importProgressRecordUpload);
                    }
                    else if (progress.Status == AsyncRequestStatus.Processing || progress.Status == AsyncRequestStatus.Queuing)
                    {
                        var importProgressRecord = new EmailImportProgressRecord()
                        {
                            EmailImportProgressRecordType = EmailImportProgressRecordType.ArchiveUploading,
                            Total = progress.Total,
                            Message = "Extracting your archive...",
                            Complete = false,
                            Failed = 0,
                            Successful = progress.Current
                        };

                        SendResult(userId, importProgressRecord);
                    }

                    else if (progress.Status == AsyncRequestStatus.Complete)
                    {
                        var importProgressRecord = new EmailImportProgressRecord()
                        {
                            EmailImportProgressRecordType = EmailImportProgressRecordType.ArchiveUploading,
                            Total = progress.Total,
                            Message = "Extracting your archive...",
                            Complete = true,
                            Failed = 0,
                            Successful = progress.Current
                        };
                        SendResult(userId, importProgressRecord);
                    }
                });
                try
                {
                    var archive = new ZipService();
                    archive.ExtractToDirectory(file, path, progress);
                }
                catch (Exception ex)
                {
                    // The task is removed so the user is no longer registered. The wrapped
                    // exception then reaches the outer catch, leaving the _tmp archive and the
                    // extraction folder on disk.
                    ImportManager.Instance.RemoveTask(userId);
                    throw new ApplicationException("Failed to Extract Archive", ex);
                }

                var files = Disk.GetFiles(path);

                // One record is reused for the whole loop. Its counts accumulate and the same
                // record is resent after every file.
                var progressRecord = new EmailImportProgressRecord()
                {
                    EmailImportProgressRecordType = EmailImportProgressRecordType.Progress,
                    Total = files.Count,
                    Message = "Processing Emails",
                    Complete = false,
                    Failed = 0,
                    Successful = 0
                };

                // Collects the client records of the current batch until the batch is sent.
                var items = new EmailClientRecord();

                for (var i = 0; i < files.Count; i++)
                {
                    // Importer.Cancel removes the entry, so this check stops the import before the
                    // next file, not in the middle of one.
                    if (ImportManager.Instance.CheckTask(userId))
                    {
                        //Process the email
                        if (ProcessEmail(files[i], out EmailClientRecord record) && record != null)
                        {
                            items.Items.AddRange(record.Items);
                            progressRecord.Successful++;
                        }
                        else
                        {
                            progressRecord.Failed++;
                        }
                        // Notices go out in batches. With NewEmailMessageCount 10 and 25
                        // files, sends happen at i 10, 20 and 24, whether or not that file
                        // succeeded, so the last batch is always delivered.
                        if ((i != 0 && i % this.emailGatewaySettings.NewEmailMessageCount == 0) || i == files.Count - 1)
                        {
                            //Send mail as unit
                            var message = new MessageEventArgs(MessageType.NewEmailClient, items)
                            {
                                MessageType = MessageType.NewEmailClient,
                                ToUserIds = new[] { userId }.ToList()
                            };
                            this.messageDeliver.SendMessage(this.emailGatewaySettings.ClientNotifyQueuePath, "Message", message);
                            // A fresh record starts the next batch, so items already sent are not
                            // sent again.
                            items = new EmailClientRecord();
                        }

                        SendResult(userId, progressRecord);
                        continue;
                    }

                    // On cancel, the items collected since the last batch are sent, even if there
                    // are none, and the import is reported as Cancelled.
                    var cancelMessage = new MessageEventArgs(MessageType.NewEmailClient, items)
                    {
                        MessageType = MessageType.NewEmailClient,
                        ToUserIds = new[] { userId }.ToList()
                    };
                    this.messageDeliver.SendMessage(this.emailGatewaySettings.ClientNotifyQueuePath, "Message", cancelMessage);
                    progressRecord.Message = "Cancelled";
                    progressRecord.Complete = true;
                    SendResult(userId, progressRecord);
                    break;
                }

                // Complete is still false only when the loop ran to its end. With zero extracted
                // files the loop never runs, and Finished is sent with Total 0.
                if (!progressRecord.Complete)
                {
                    progressRecord.Message = "Finished";
                    progressRecord.Complete = true;
                    SendResult(userId, progressRecord);
                }

                // After a cancel the entry is already gone, and this remove does nothing.
                ImportManager.Instance.RemoveTask(userId);

                // Deletes the extracted folder and the uploaded archive; the folder that held it is
                // removed only when no other archive is waiting there.
                Disk.DeleteAllFiles(path, true);
                Disk.SafeDelete(file);
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)).Any())
                    Directory.Delete(Path.GetDirectoryName(file));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to Process file ({File})", file);
            }
        }

        /// <summary>
        /// Every progress record goes to the client notify queue, labelled "Processing Emails" and
        /// addressed only to the importing user.
        /// </summary>
        private void SendResult(Guid userId, EmailImportProgressRecord record)
        {
            var progress = new MessageEventArgs(MessageType.NewEmailImport, record)
            {
                ToUserIds = new[] { userId }.ToList()
            };
            this.messageDeliver.SendMessage(this.emailGatewaySettings.ClientNotifyQueuePath, "Processing Emails", progress);
        }

        /// <summary>
        /// Catches every exception for a single email, so one bad file is counted as failed while
        /// the import continues.
        /// </summary>
        private bool ProcessEmail(string emailFile, out EmailClientRecord record)
        {
            try
            {
                var processedMessage = this.emailProcessorManager.ProcessEmail(emailFile);
                record = processedMessage.EmailClientRecord;
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error when trying to Gateway Email '{File}'", emailFile);
                record = null;
                return false;
            }
        }
    }
}
