/*
 * Delivers one outgoing email file in four steps, with each completed step recorded as a flag on
 * the send transaction kept for that file. The steps are sending it out, capturing it when the
 * sender's account asks for it, appending it to the IMAP sent-items folder, and deleting the file.
 * The transaction is saved right after each step, so when a later step throws, the earlier flags
 * are already stored and a retry skips those steps. Failure notices go to the gateway sending
 * service.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class EmailDelivery : IEmailDelivery
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly ICaptureOutgoing _captureOutgoing;
        private readonly IEmailGatewaySending _emailGatewaySending;
        private readonly IEmailSendService _emailSendService;
        private readonly IEmailProcessorManager _emailProcessorManager;
        private readonly IEmailSendTransactionDao _emailSendTransactionDao;
        private readonly IFileIO _fileIo;

        internal EmailDelivery(IEmailGatewaySending emailGatewaySending, ICaptureOutgoing captureOutgoing,
            IEmailProcessorManager emailProcessorManager, IEmailSendTransactionDao emailSendTransactionDao,
            IFileIO fileIO, IEmailSendService emailSendService)
        {
            _emailGatewaySending = emailGatewaySending;
            _captureOutgoing = captureOutgoing;
            _emailProcessorManager = emailProcessorManager;
            _emailSendTransactionDao = emailSendTransactionDao;
            _fileIo = fileIO;
            _emailSendService = emailSendService;
        }

        /// <summary>
        /// A missing file returns without error. Exceptions from any step propagate to the caller,
        /// so the scheduler sees a faulted task and requeues the file.
        /// </summary>
        public void Send(string emailFile)
        {
            if (!_fileIo.Exists(emailFile))
            {
                return;
            }
            Logger.LogDebug("Sending EmailFile: {emailFile}", emailFile);
            var transaction = _emailSendTransactionDao.Get(emailFile);
            // Compared with == rather than as a flag test, so the send happens only while Add is
            // the sole status. Once any later flag is stored, a retry does not send again. The
            // asynchronous send is waited on because this method runs on a scheduler task.
            if (transaction.Status == EmailSendTransactionStatus.Add)
            {
                _emailSendService.SendEmail(emailFile).GetAwaiter().GetResult();
                transaction.Status |= EmailSendTransactionStatus.SendEmailOut;
                _emailSendTransactionDao.SaveOrUpdate(transaction);
            }

            // The capture check parses the file and throws if it has gone. The headers are written
            // before the file is processed so the processed copy carries them.
            if (_captureOutgoing.CaptureOutgoingEmail(emailFile) &&
                (transaction.Status & EmailSendTransactionStatus.SaveToPELDEBEX) == EmailSendTransactionStatus.None)
            {
                _captureOutgoing.AddHeader(emailFile);
                _emailProcessorManager.ProcessEmail(emailFile);
                transaction.Status |= EmailSendTransactionStatus.SaveToPELDEBEX;
                _emailSendTransactionDao.SaveOrUpdate(transaction);
            }

            // Runs whether or not capture happened. The flag is set even when the account has no
            // IMAP folder to append to.
            if ((transaction.Status & EmailSendTransactionStatus.SendToImap) == EmailSendTransactionStatus.None)
            {
                _captureOutgoing.SendEmailToIMapSentItemsFolder(emailFile);
                transaction.Status |= EmailSendTransactionStatus.SendToImap;
                _emailSendTransactionDao.SaveOrUpdate(transaction);
            }

            // The file is deleted before Deleted is recorded, so a failure while saving leaves the
            // file gone but the flag unset.
            _fileIo.SafeDelete(emailFile);
            transaction.Status |= EmailSendTransactionStatus.Deleted;
            _emailSendTransactionDao.SaveOrUpdate(transaction);
            Logger.LogDebug("Sent EmailFile: {emailFile}", emailFile);
        }

        /// <summary>
        /// Forwards the file and message unchanged to the gateway sending service.
        /// </summary>
        public void SendFailedDeliveryNotify(string file, string errorMessage)
        {
            _emailGatewaySending.SendFailedDeliveryNotify(file, errorMessage);
        }
    }
}
