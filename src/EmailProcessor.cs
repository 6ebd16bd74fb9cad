/*
 * Stores an incoming gateway message as an email record and then updates the sync links and bulk
 * send records that refer to it. ProcessEmail first hands the message to another IEmailProcessor.
 * It then builds an EmailLong with its attachments and calendar UID, inserts it, and writes the
 * new id back onto the message. Next it links that id to any Outlook, Microsoft365 or Google item
 * named on the message. Last it updates BulkEmailSent rows through a chain of checks: send
 * confirmation, delivery status report, returned .eml, then reply detection. A local delivered
 * flag makes the returned-mail and reply checks run only when no earlier status step matched a
 * record.
 */
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using PELDEBEX.ServerCluster.Email;
using System;
using Microsoft.Extensions.Logging;
using System.Reflection;
using PELDEBEX.ServerCluster.Outlook.SyncHeader;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Microsoft365;
using PELDEBEX.ServerCluster.Sync.Google;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// This email processor store email to database and process bulk email 
    /// for calculate correct sent/delivered/out/read count
    /// and sync to outlook, microsoft365 and google
    /// </summary>
    public class EmailProcessor : IEmailProcessor
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #region MyRegion

        private readonly IBulkEmailSentOps _bulkEmailSentOps;
        private readonly IDeliveryStatusService _deliveryStatusService;
        /// <summary>
        /// Runs at the very start of ProcessEmail, before anything is stored, and its return value
        /// is ignored.
        /// </summary>
        private readonly IEmailProcessor _emailDepotProcessor;
        private readonly IEmailDao _emailDao;
        private readonly IMailMessageUtils _mailMessageUtils;
        private readonly IOutlookEmailHeaderPairService _outlookEmailHeaderPairService;
        private readonly IMicrosoft365EmailSyncEntityStateService _microsoft365EmailSyncEntityStateService;
        private readonly IGoogleEmailSyncEntityStateService _googleEmailSyncEntityStateService;

        #endregion

        public EmailProcessor(IEmailDao emailDao, 
            IBulkEmailSentOps bulkEmailSentOps,             
            IEmailProcessor emailDepotProcessor, 
            IOutlookEmailHeaderPairService outlookEmailHeaderPairService,
            IMailMessageUtils mailMessageUtils, 
            IDeliveryStatusService deliveryStatusService, 
            IMicrosoft365EmailSyncEntityStateService microsoft365EmailSyncEntityStateService,
            IGoogleEmailSyncEntityStateService googleEmailSyncEntityStateService)
        {
            _emailDao = emailDao;
            _bulkEmailSentOps = bulkEmailSentOps;
            _emailDepotProcessor = emailDepotProcessor;
            _outlookEmailHeaderPairService = outlookEmailHeaderPairService;
            _mailMessageUtils = mailMessageUtils;
            _deliveryStatusService = deliveryStatusService;
            _microsoft365EmailSyncEntityStateService = microsoft365EmailSyncEntityStateService;
            _googleEmailSyncEntityStateService = googleEmailSyncEntityStateService;
        }

        /// <summary>
        /// The message must not be null, and its Subject, EmailAttachments and Attachments must not
        /// be null either, because each of them is dereferenced without a check. The same instance
        /// is returned.
        /// </summary>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            _emailDepotProcessor.ProcessEmail(gatewayMailMessage);

            EmailLong emailLong = new EmailLong
            {
                Email = new Email()
                {
                    HasAttachment = gatewayMailMessage.HasAttachment,
                    BinaryFileId = gatewayMailMessage.BinaryFileId,
                    PreviewFileId = gatewayMailMessage.PreviewFileId,
                    From = gatewayMailMessage.FromAddress,
                    FromName = string.IsNullOrEmpty(gatewayMailMessage.FromName) ? gatewayMailMessage.FromAddress : gatewayMailMessage.FromName,
                    MessageId = gatewayMailMessage.MessageId,
                    Size = gatewayMailMessage.Size,
                    Subject = gatewayMailMessage.Subject,
                    SentOn = gatewayMailMessage.Date,
                    To = gatewayMailMessage.ToAddressFriendlyString,
                    ToName = string.IsNullOrEmpty(gatewayMailMessage.ToNameFriendlyString) ? gatewayMailMessage.ToAddressFriendlyString : gatewayMailMessage.ToNameFriendlyString,
                    Importance = EquatableUtils.ParseEnum<Importance>(gatewayMailMessage.Importance.ToString(), false),
                    OwnerId = gatewayMailMessage.UserId                    
                }
            };

            // Each gateway attachment is copied as name, size and BinaryFileId only. The content
            // stays wherever the binary file id points.
            foreach (var emailAttachmentMsg in gatewayMailMessage.EmailAttachments)
            {
                PELDEBEX.ServerCluster.Email.EmailAttachment emailAttachment = new PELDEBEX.ServerCluster.Email.EmailAttachment()
                {
                    Name = emailAttachmentMsg.Name,
                    Size = emailAttachmentMsg.Size,
                    BinaryFileId = emailAttachmentMsg.BinaryFileId
                };

                emailLong.Attachments.Add(emailAttachment);
            }

            // Only the event UID is kept on the email. ImportEmailNotifyProcessor later looks up
            // calendars by this UID.
            if (gatewayMailMessage.Event != null)
            {
                PELDEBEX.Utils.Mail.Event @event = gatewayMailMessage.Event;
                emailLong.Email.CalendarUID = @event.UID;
            }

            // The owner header is set before the insert, so it is already in place while
            // InsertEmailLong runs. NormalEmailProcessor only writes this header when it reads
            // Guid.Empty from it.
            ContextHeader.AddHeader(AppConstants.UserIdHeader, emailLong.Email.OwnerId);
            // Every later step uses the new EmailId: the external links, the bulk record and the
            // downstream processors. Those steps also read emailLong.Email.Timestamp, which this
            // method does not set itself.
            gatewayMailMessage.EmailId = _emailDao.InsertEmailLong(emailLong);
                        
            #region Outlook

            // The Outlook, Microsoft365 and Google checks are independent. A message that carries
            // several external ids gets a link for each of them.
            if (!string.IsNullOrEmpty(gatewayMailMessage.OutlookEntryId))
            {
                var outlookEmailHeaderPair = new OutlookEmailHeaderPair
                {
                    OwnerId = gatewayMailMessage.UserId,
                    InfoFloId = gatewayMailMessage.EmailId,
                    InfoFloLastSync = emailLong.Email.Timestamp,
                    ExternalId = gatewayMailMessage.OutlookEntryId,
                    StoreId = gatewayMailMessage.OutlookStoreId,
                    FolderId = gatewayMailMessage.OutlookFolderId,
                    // External time stamps like Last Modified Datetime for Outlook are in UTC
                    ExternalLastSync = gatewayMailMessage.Date,
                    // Pairing was done during import
                    HeaderPairState = HeaderPairState.Complete
                };

                // The pair is created already in the Complete state, so no further pairing step is
                // expected for it.
                _outlookEmailHeaderPairService.SaveOrUpdate(outlookEmailHeaderPair, false, false);

                logger.LogInformation("Import web/Outlook email complete {EmailId}, {OutlookEntryId}", outlookEmailHeaderPair.InfoFloId, outlookEmailHeaderPair.ExternalId);
            }
            #endregion

            #region Microsoft365

            if (!string.IsNullOrEmpty(gatewayMailMessage.InfoFloMicrosoft365Id))
            {
                // Records the stored email id and its Timestamp against the Microsoft365 message
                // id for the account the mail came from.
                _microsoft365EmailSyncEntityStateService.LinkedToMicrosoft365Email(
                    gatewayMailMessage.FromAccount, 
                    gatewayMailMessage.InfoFloMicrosoft365Id,
                    gatewayMailMessage.EmailId, 
                    emailLong.Email.Timestamp);
                logger.LogInformation("Import Microsoft365 Mail complete {EmailId}, {Microsoft365MessageId}", gatewayMailMessage.EmailId, gatewayMailMessage.InfoFloMicrosoft365Id);
            }
            #endregion

            #region Google

            if (!string.IsNullOrEmpty(gatewayMailMessage.InfoFloGoogleId))
            {
                // Records the same kind of link for a Google message id, again keyed by
                // FromAccount.
                _googleEmailSyncEntityStateService.LinkedToGoogleEmail(
                    gatewayMailMessage.FromAccount,
                    gatewayMailMessage.InfoFloGoogleId,
                    gatewayMailMessage.EmailId,
                    emailLong.Email.Timestamp);
                logger.LogInformation("Import Google Mail complete {EmailId}, {GoogleMessageId}", gatewayMailMessage.EmailId, gatewayMailMessage.InfoFloGoogleId);
            }
            #endregion

            // Bulk email processor
            if (gatewayMailMessage.BulkEmailItemId != Guid.Empty)
            {
                // The message names a bulk send item. Its record gets this email's id and is
                // marked sent out and no longer pending. If no record is found, nothing happens.
                BulkEmailSent bulkEmailSent = _bulkEmailSentOps.Get(gatewayMailMessage.BulkEmailItemId);
                if (bulkEmailSent != null)
                {
                    bulkEmailSent.EmailId = gatewayMailMessage.EmailId;
                    bulkEmailSent.IsPending = false;
                    bulkEmailSent.IsSendOut = true;
                    _bulkEmailSentOps.Update(bulkEmailSent);
                }
            }

            // Delivered 
            bool delivered = false;
            // A status report refers to the bulk mail it reports on by that mail's message id, not
            // by bulk item id.
            IDeliveryStatus deliveryStatus = _deliveryStatusService.GetDeliveryStatus(gatewayMailMessage);
            if (deliveryStatus != null)
            {
                string originalMessageId = deliveryStatus.OriginalMessageId;

                // A report with a blank original message id changes nothing and leaves delivered
                // false.
                if (!string.IsNullOrWhiteSpace(originalMessageId))
                {
                    // The flag is named delivered, but it means a report matched a bulk record,
                    // whether that report says success or failure. On success the record is marked
                    // IsRead. Either outcome skips the returned-mail and reply checks.
                    if (deliveryStatus.IsDelivered)
                    {
                        BulkEmailSent bulkEmailSent = _bulkEmailSentOps.GetByMessageId(originalMessageId);
                        if (bulkEmailSent != null)
                        {
                            bulkEmailSent.IsRead = true;
                            _bulkEmailSentOps.Update(bulkEmailSent);
                            delivered = true;
                        }
                    }
                    else
                    {
                        BulkEmailSent bulkEmailSent = _bulkEmailSentOps.GetByMessageId(originalMessageId);
                        if (bulkEmailSent != null)
                        {
                            // On a failure report the record is marked neither pending nor sent
                            // out.
                            bulkEmailSent.IsPending = false;
                            bulkEmailSent.IsSendOut = false;
                            _bulkEmailSentOps.Update(bulkEmailSent);
                            delivered = true;
                        }
                    }
                }
            }

            // Returned mail with the original message attached
            if (!delivered && gatewayMailMessage.Subject.StartsWith("Undelivered Mail Returned") && gatewayMailMessage.Attachments.Count == 1 && gatewayMailMessage.Attachments[0].Filename.EndsWith(".eml"))
            {
                // The attachment is saved to a new temp folder of its own so MailMessage can
                // parse it from a file path.
                string file = gatewayMailMessage.Attachments[0].SaveToFolder(Disk.GetTempFolder("Email"), true);
                // The try/finally makes sure the temp folder is removed even if MailMessage throws
                // while parsing the saved file.
                try
                {
                    // The returned .eml is the original outgoing message. Its own BulkEmailItemId
                    // identifies which bulk record failed.
                    MailMessage mailMessage = new MailMessage(file);

                    if (mailMessage.IsDeliveryFailed)
                    {
                        Guid bulkEmailId = mailMessage.BulkEmailItemId;
                        // A parsed message without a bulk item id, or one whose record is missing,
                        // leaves delivered false, so the reply check still runs.
                        if (bulkEmailId != Guid.Empty)
                        {
                            BulkEmailSent bulkEmailSent = _bulkEmailSentOps.Get(bulkEmailId);
                            if (bulkEmailSent != null)
                            {
                                bulkEmailSent.IsPending = false;
                                bulkEmailSent.IsSendOut = false;
                                _bulkEmailSentOps.Update(bulkEmailSent);
                                delivered = true;
                            }
                        }
                    }
                }
                finally
                {
                    // This deletes the whole folder the file was saved in, also when parsing throws.
                    Disk.DeleteAllFiles(System.IO.Path.GetDirectoryName(file), true);
                }
            }

            // Reply
            if (!delivered)
            {
                // The thread id takes priority. When it is non-empty but matches no bulk record,
                // In-Reply-To is not tried.
                string threadId = _mailMessageUtils.GetBaseThreadId(gatewayMailMessage.ThreadId);
                string inReplyTo = gatewayMailMessage.InReplyTo;

                if (!string.IsNullOrEmpty(threadId))
                {
                    // The thread id is reduced by GetBaseThreadId and used as the key for Get.
                    // Example: thread id T with a bulk record under GetBaseThreadId(T) marks that
                    // record IsReply.
                    BulkEmailSent bulkEmailSent = _bulkEmailSentOps.Get(threadId);
                    if (bulkEmailSent != null)
                    {
                        // detect thread id to mark as reply
                        bulkEmailSent.IsReply = true;
                        _bulkEmailSentOps.Update(bulkEmailSent);
                    }
                }
                else if (!string.IsNullOrEmpty(inReplyTo))
                {
                    // This branch runs only when the message has no usable thread id. The
                    // In-Reply-To value is then matched against stored message ids.
                    BulkEmailSent bulkEmailSent = _bulkEmailSentOps.GetByMessageId(inReplyTo);
                    if (bulkEmailSent != null)
                    {
                        // detect in-reply-to message id to mark as reply
                        bulkEmailSent.IsReply = true;
                        _bulkEmailSentOps.Update(bulkEmailSent);
                    }
                }                
            }
            return gatewayMailMessage;
        }
    }
}
