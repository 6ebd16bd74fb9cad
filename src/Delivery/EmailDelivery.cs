/*
 * Delivers one queued email file by running its steps in order: gateway send, optional capture,
 * copy to the IMAP sent folder, then delete. After each step it sets a flag on a transaction
 * record loaded by file name and saves the record at once. A step is skipped when its flag is
 * already set, so calling Send again on the same file picks up after the last saved step.
 */
using System.Reflection;
using log4net;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    public class EmailDelivery : IEmailDelivery
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly ICaptureOutgoing captureOutgoing;

        private readonly IEmailGatewaySending emailGatewaySending;

        readonly IEmailSendTransactionDao emailSendTransactionDao;

        readonly IEmailProcessorManager emailProcessorManager;

        readonly IFileIO fileIO;

        internal EmailDelivery(IEmailGatewaySending emailGatewaySending, ICaptureOutgoing captureOutgoing, IEmailProcessorManager emailProcessorManager, IEmailSendTransactionDao emailSendTransactionDao, IFileIO fileIO)
        {
            this.emailGatewaySending = emailGatewaySending;
            this.captureOutgoing = captureOutgoing;
            this.emailProcessorManager = emailProcessorManager;
            this.emailSendTransactionDao = emailSendTransactionDao;
            this.fileIO = fileIO;
        }

        public void Send(string emailFile)
        {
            if (!fileIO.Exists(emailFile)) return;

            // The record holds the steps already done for this file; on a first run its status is
            // None.
            EmailSendTransactionEntity t = emailSendTransactionDao.Get(emailFile);

            // The gateway send runs only when no step at all has been recorded, so a rerun after
            // any saved step never sends the file again.
            if (t.Status == EmailSendTransactionStatus.None)
            {
                emailGatewaySending.Send(emailFile);
                t.Status |= EmailSendTransactionStatus.SendEmailOut;
                emailSendTransactionDao.SaveOrUpdate(t);
            }

            // This check runs on every call; the saved flag only keeps the header and processing
            // step from running twice.
            if (captureOutgoing.CaptureOutgoingEmail(emailFile))
            {
                if ((t.Status & EmailSendTransactionStatus.SaveToPELDEBEX) == 0)
                {
                    captureOutgoing.AddHeader(emailFile);
                    emailProcessorManager.ProcessEmail(emailFile);
                    t.Status |= EmailSendTransactionStatus.SaveToPELDEBEX;
                    emailSendTransactionDao.SaveOrUpdate(t);
                }
            }

            if ((t.Status & EmailSendTransactionStatus.SendToImap) == 0)
            {
                captureOutgoing.SendEmailToIMapSentItemsFolder(emailFile);
                t.Status |= EmailSendTransactionStatus.SendToImap;
                emailSendTransactionDao.SaveOrUpdate(t);
            }

            // Deletion has no flag guard, so it runs on every call that gets this far.
            fileIO.SafeDelete(emailFile);
            t.Status |= EmailSendTransactionStatus.Deleted;
            emailSendTransactionDao.SaveOrUpdate(t);

            Log.DebugFormat(@"Email {0} has been successfully sent", emailFile);
        }

        public void SendFailedDeliveryNotify(string file, string errorMessage)
        {
            emailGatewaySending.SendFailedDeliveryNotify(file, errorMessage);
        }
    }
}
