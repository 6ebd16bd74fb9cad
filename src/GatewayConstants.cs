/*
 * Holds the gateway's fixed texts: error and log messages, the wording of the report for
 * undelivered mail, the message-id format and file extension, and the messages for empty server
 * names, addresses and file names.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Texts and formats used when mail is sent or reported undelivered.
    /// </summary>
    public static class GatewayConstants
    {
        public const string ErrorEmailFileNotExist = "Email file {0} does not exist.";
        public const string UnknownVoicemailMachineUser = "Unknown Voicemail Machine User";
        public const string MessageSentToSmtpServer = "Message sent to SMTP server, subject: ";
        public const string TimeStamp = ".";
        /// <summary>
        /// Uses a named {File} placeholder, unlike the positional {0} placeholders of the other
        /// format strings here.
        /// </summary>
        public const string MessageSuccessfullySavedToOutgoingEmailDirectory = "Message saved to the outgoing folder: {File}";
        public const string ErrorSavingMessageToOutgoingDirectory = "Error saving the message to the outgoing folder.";
        public const string FailedToProcessDeliverFailedMessage = "Failed to report the undelivered message.";
        public const string SubjectFailedDeliverRequest = "Undelivered Mail Returned to Sender: ";
        /// <summary>
        /// The mail file extension; it is the same text as GatewayStrings.OutgoingFileSuffix.
        /// </summary>
        public const string EmlExtension = ".eml";
        /// <summary>
        /// Builds an angle-bracketed id, e.g. {0}=abc and {1}=host give &lt;abc@host&gt;.
        /// </summary>
        public const string MessageIdPattern = "<{0}@{1}>";
        public const string EmailFormatTo = "Your message to:";
        public const string EmailFormatFrom = "could not be delivered.";
        public const string EmailFormatXPopMan = "The mail system gave this reason:";
        public const string EmailFormatSubject = "The original message is attached.";
    }

    public static class EmailGatewayConstants
    {
        /// <summary>
        /// Mail to this address with the bulk information attachment is sent on to each recipient.
        /// </summary>
        public const string BulkEmailAddress = "bulk@peldebex.local";
        public const string NotifyQueueLabel = "Email Notify";
    }

    public static class EmailConstants
    {
        public const string ServerNameCanNotBeNullOrEmpty = "Server name can not be null or empty.";
        public const string EmailAddressCanNotBeNullOrEmpty = "Email address can not be null or empty.";
        public const string FileNameCanNotBeNullOrEmpty = "File name can not be null or empty.";
    }
}
