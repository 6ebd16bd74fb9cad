/*
 * Runs one email file through a chain of processors and returns the resulting message. A
 * GatewayMailMessage is built from the file, classified, and then routed by the flags on its Type.
 * The normal, project and BBL branches each run relationship lookup, then either duplicate
 * handling for Exchange group mail or regular processing, then a branch-specific processor and
 * notification. Bulk mail goes only to the bulk processor. Every processor receives the same
 * message instance. The source file may be deleted once all branches have run.
 */
using System;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class EmailProcessorManager : IEmailProcessorManager
    {
        private static readonly ILogger logger = Utils.Common.AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IEmailProcessor emailClassifyProcessor;
        private readonly IEmailProcessor relationshipProcessor;
        /// <summary>
        /// When true, the source file is deleted after every branch has run. It is not deleted when
        /// a processor throws, because the exception leaves ProcessEmail first.
        /// </summary>
        private readonly bool deleteFileAfterProcess;
        private readonly IEmailProcessor emailProcessor;
        private readonly IEmailProcessor duplicateEmailProcessor;
        private readonly IEmailProcessor normalEmailProcessor;
        private readonly IEmailProcessor calendarEmailProcessor;
        private readonly IEmailProcessor emailNotifyProcessor;
        private readonly IEmailProcessor bulkEmailProcessor;
        private readonly IEmailProcessor projectEmailProcessor;
        private readonly IEmailProcessor unknownEmailProcessor;
        private readonly IEmailProcessor bblProcessor;

        /// <summary>
        /// Each processor is stored in its own field and is called only from ProcessEmail. No
        /// argument is checked for null, so a missing processor fails only when its branch is
        /// reached.
        /// </summary>
        public EmailProcessorManager(IEmailProcessor emailClassifyProcessor,
            IEmailProcessor relationshipProcessor,
            IEmailProcessor emailProcessor,
            IEmailProcessor duplicateEmailProcessor,
            IEmailProcessor normalEmailProcessor,
            IEmailProcessor calendarEmailProcessor,
            IEmailProcessor emailNotifyProcessor,
            IEmailProcessor bulkEmailProcessor,
            IEmailProcessor projectEmailProcessor,
            IEmailProcessor unknownEmailProcessor,
            IEmailProcessor bblProcessor,
            bool deleteFileAfterProcess)
        {
            this.emailClassifyProcessor = emailClassifyProcessor;
            this.relationshipProcessor = relationshipProcessor;
            this.emailProcessor = emailProcessor;
            this.normalEmailProcessor = normalEmailProcessor;
            this.calendarEmailProcessor = calendarEmailProcessor;
            this.emailNotifyProcessor = emailNotifyProcessor;
            this.bulkEmailProcessor = bulkEmailProcessor;
            this.duplicateEmailProcessor = duplicateEmailProcessor;
            this.projectEmailProcessor = projectEmailProcessor;
            this.unknownEmailProcessor = unknownEmailProcessor;
            this.bblProcessor = bblProcessor;
            this.deleteFileAfterProcess = deleteFileAfterProcess;
        }

        public GatewayMailMessage ProcessEmail(string emailFile)
        {
            logger.LogDebug("Processing email: {emailFile}", emailFile);

            var emailMessage = new GatewayMailMessage(emailFile);
            using (new Utils.Common.MeasureExecutionTime("Classify Email Thoroughly"))
            {
                // Classification must come first, because every branch below reads the Type it
                // leaves on the message.
                emailClassifyProcessor.ProcessEmail(emailMessage);
            }

            logger.LogDebug("Email classified as {Type}", emailMessage.Type);

            // Type is tested as a set of flags, so one message can pass through several branches.
            // For NormalMail combined with ProjectMail, relationshipProcessor, the processing step
            // and emailNotifyProcessor each run twice.
            if ((emailMessage.Type & EmailType.NormalMail) != 0)
            {
                relationshipProcessor.ProcessEmail(emailMessage);
                // IsUnknown is read after the relationship step. An unknown message gets only the
                // unknown processor and skips processing, calendar and notification.
                if (emailMessage.IsUnknown)
                    unknownEmailProcessor.ProcessEmail(emailMessage);
                else
                {
                    if ((emailMessage.Type & EmailType.ExchangeGroupMail) != 0)
                    {
                        using (new Utils.Common.MeasureExecutionTime("Process Group Mail"))
                        {
                            duplicateEmailProcessor.ProcessEmail(emailMessage);
                        }
                    }
                    else
                    {
                        using (new Utils.Common.MeasureExecutionTime("Process Mail"))
                        {
                            emailProcessor.ProcessEmail(emailMessage);
                        }
                    }
                    this.normalEmailProcessor.ProcessEmail(emailMessage);
                    this.calendarEmailProcessor.ProcessEmail(emailMessage);
                    this.emailNotifyProcessor.ProcessEmail(emailMessage);
                }
            }
            // Equality, not a flag test, is used here. BulkMail combined with any other flag never
            // reaches the bulk processor.
            if (emailMessage.Type == EmailType.BulkMail)
            {
                this.bulkEmailProcessor.ProcessEmail(emailMessage);
            }

            if ((emailMessage.Type & EmailType.ProjectMail) != 0)
            {
                this.relationshipProcessor.ProcessEmail(emailMessage);
                if ((emailMessage.Type & EmailType.ExchangeGroupMail) != 0)
                    this.duplicateEmailProcessor.ProcessEmail(emailMessage);
                else
                    this.emailProcessor.ProcessEmail(emailMessage);
                this.projectEmailProcessor.ProcessEmail(emailMessage);
                this.emailNotifyProcessor.ProcessEmail(emailMessage);
            }
            // The BBL branch mirrors the project branch, with bblProcessor in place of
            // projectEmailProcessor.
            if ((emailMessage.Type & EmailType.BBL) != 0)
            {
                relationshipProcessor.ProcessEmail(emailMessage);
                if ((emailMessage.Type & EmailType.ExchangeGroupMail) != 0)
                    duplicateEmailProcessor.ProcessEmail(emailMessage);
                else
                    emailProcessor.ProcessEmail(emailMessage);
                bblProcessor.ProcessEmail(emailMessage);
                emailNotifyProcessor.ProcessEmail(emailMessage);
            }

            if (this.deleteFileAfterProcess)
                Utils.Common.Disk.SafeDelete(emailFile);
            logger.LogDebug("Processed email: {emailFile}", emailFile);
            // Callers read results from the returned message, such as EmailClientRecord in
            // ImportProcessor.
            return emailMessage;
        }
    }
}
