/*
 * Attaches an incoming message to an email record already stored under the same message id,
 * instead of creating a new one. It reads that record and copies its id and binary file id onto
 * the message. Then, for each external id the message carries (Outlook entry, Microsoft365,
 * Google), it writes a link from that external item to the stored email, using the stored email's
 * timestamp as the server-side sync time. The three links are independent, so any mix of them can
 * be written for one message, and the message itself is returned.
 */
using Microsoft.Extensions.Logging;
using System;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Outlook.SyncHeader;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Google;
using PELDEBEX.ServerCluster.Sync.Microsoft365;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Processor - Classify Email as Duplicate Email.
    /// </summary>
    public class DuplicateEmailProcessor : IEmailProcessor
    {
        /// <summary>
        /// One logger for the class, named after the declaring type found by reflection when the
        /// type is initialized; it records each link written below.
        /// </summary>
        private static readonly ILogger LOGGER = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IEmailDao myEmailDao;
        private readonly IOutlookEmailHeaderPairService myOutlookEmailHeaderPairService;
        private readonly IMicrosoft365EmailSyncEntityStateService myMicrosoft365EmailSyncEntityStateService;
        private readonly IGoogleEmailSyncEntityStateService myGoogleEmailSyncEntityStateService;

        public DuplicateEmailProcessor(IEmailDao emailDao, IOutlookEmailHeaderPairService outlookEmailHeaderPairService, IMicrosoft365EmailSyncEntityStateService microsoft365EmailSyncEntityStateService, IGoogleEmailSyncEntityStateService googleEmailSyncEntityStateService)
        {
            this.myEmailDao = emailDao;
            this.myOutlookEmailHeaderPairService = outlookEmailHeaderPairService;
            this.myMicrosoft365EmailSyncEntityStateService = microsoft365EmailSyncEntityStateService;
            this.myGoogleEmailSyncEntityStateService = googleEmailSyncEntityStateService;
        }

        /// <summary>
        /// (Interface) Classify Email
        /// </summary>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // Read email
            EmailLong emailLong;

            // The read runs inside a timing scope whose disposal at the end of the using block
            // records how long the lookup by message id took.
            using (new MeasureExecutionTime("Read Email Long From MesssageId"))
            {
                // Maybe that email is already processed by Other Email Gateway.
                emailLong = myEmailDao.ReadEmailLongByMessageId(gatewayMailMessage.MessageId);
            }

            // The stored record's id is taken as the message's id; the link steps below read it
            // back from the message, so this assignment must come before them.
            Guid emailId = emailLong.Email.Id;

            // Set FloEmailId, will be saved into BinaryFile
            gatewayMailMessage.EmailId = emailId;
            // The binary file id is copied as well, so the message carries both identifiers of the
            // stored record.
            gatewayMailMessage.BinaryFileId = emailLong.Email.BinaryFileId;

            // Outlook is processed by others Email Gateway.
            if (!string.IsNullOrEmpty(gatewayMailMessage.OutlookEntryId))
            {
                // A fresh pair object is built on each call; whether it inserts a row or replaces
                // an existing one is left to SaveOrUpdate.
                OutlookEmailHeaderPair outlookEmailHeaderPair = new OutlookEmailHeaderPair();

                outlookEmailHeaderPair.OwnerId = gatewayMailMessage.UserId;
                outlookEmailHeaderPair.InfoFloId = gatewayMailMessage.EmailId;
                // Both sync times are filled: the stored email's timestamp on the server side, and
                // the message date on the Outlook side.
                outlookEmailHeaderPair.InfoFloLastSync = emailLong.Email.Timestamp;
                outlookEmailHeaderPair.ExternalId = gatewayMailMessage.OutlookEntryId;
                outlookEmailHeaderPair.StoreId = gatewayMailMessage.OutlookStoreId;
                outlookEmailHeaderPair.FolderId = gatewayMailMessage.OutlookFolderId;
                outlookEmailHeaderPair.ExternalLastSync = gatewayMailMessage.Date;
                // The pair is written already in the Synchronized state, recording the two sides
                // as matching at link time.
                outlookEmailHeaderPair.HeaderPairState = HeaderPairState.Synchronized;

                myOutlookEmailHeaderPairService.SaveOrUpdate(outlookEmailHeaderPair);

                LOGGER.LogInformation("Email is linked to Outlook, OutlookId = {0}:{1}.", outlookEmailHeaderPair.InfoFloId, outlookEmailHeaderPair.ExternalId);
            }

            // Microsoft365 is processed by others Email Gateway 
            if (!string.IsNullOrEmpty(gatewayMailMessage.InfoFloMicrosoft365Id))
            {
                // Additionally linked to Microsoft365 Email SyncEntityState
                myMicrosoft365EmailSyncEntityStateService.LinkedToMicrosoft365Email(gatewayMailMessage.FromAccount, gatewayMailMessage.InfoFloMicrosoft365Id, gatewayMailMessage.EmailId, emailLong.Email.Timestamp);
                // Logged only after the link call returns, so a call that throws leaves no log
                // line; unlike Outlook, no pair object is built, and the service receives the
                // sending account, external id, stored email id and timestamp directly.
                LOGGER.LogInformation("Email is linked to Microsoft365, ObjectId = {0}, ExternalId = {1}.", gatewayMailMessage.EmailId, gatewayMailMessage.InfoFloMicrosoft365Id);
            }

            // Google is processed by others Email Gateway 
            if (!string.IsNullOrEmpty(gatewayMailMessage.InfoFloGoogleId))
            {
                // Additionally linked to Google Email SyncEntityState
                myGoogleEmailSyncEntityStateService.LinkedToGoogleEmail(gatewayMailMessage.FromAccount, gatewayMailMessage.InfoFloGoogleId, gatewayMailMessage.EmailId, emailLong.Email.Timestamp);
                // The Google check runs even when Outlook or Microsoft365 links were written, so
                // one message can end up linked to all three stores.
                LOGGER.LogInformation("Email is linked to Google, ObjectId = {0}, ExternalId = {1}.", gatewayMailMessage.EmailId, gatewayMailMessage.InfoFloGoogleId);
            }

            // Return it as final result
            return gatewayMailMessage;
        }
    }
}
