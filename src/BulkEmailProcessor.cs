/*
 * Expands a bulk email into one outgoing message per recipient. ProcessEmail looks for the
 * attachment named by the bulk-email constant and removes it from the message. It then parses the
 * attachment as UTF-8 JSON into recipient data and hands that on; without the attachment the
 * message goes back untouched. CreateBulkEmailSentItems creates the bulk email record when the
 * message has no id yet. For each recipient it rewrites the addresses, thread id, subject and
 * bodies of the same message object, records a sent item and writes the message into the outgoing
 * folder. Any exception in this path is logged and swallowed.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    using System;
    using System.Text;
    using Microsoft.Extensions.Logging;
    using PELDEBEX.ServerCluster.Email;
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.Utils.Common;
    using PELDEBEX.Utils.Json;
    using PELDEBEX.Utils.Mail;

    /// <summary>
    /// Process bulk email gateway mail messages.
    /// </summary>
    public class BulkEmailProcessor : IEmailProcessor
    {
        private readonly ILogger logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IBulkEmailSentOps bulkEmailItemSentOps;

        private readonly IMailMessageUtils mailMessageUtils;

        private readonly IBulkEmailOps bulkEmailOps;

        private readonly IDateTime dateTimeUtils;

        private readonly IMailBox mailBox;

        /// <summary>
        /// Initializes a new instance of the <see cref="BulkEmailProcessor"/> class.
        /// </summary>
        /// <param name="mailBox">
        /// Instance of the mail box employed by this server cluster node.
        /// </param>
        /// <param name="bulkEmailOps">
        /// The bulk email ops.
        /// </param>
        /// <param name="bulkEmailSentOps">
        /// The bulk email item sent ops.
        /// </param>
        /// <param name="mailMessageUtils">
        /// The mail Message Utils.
        /// </param>
        /// <param name="dateTime">
        /// The date time utils.
        /// </param>
        public BulkEmailProcessor(IMailBox mailBox, IBulkEmailOps bulkEmailOps, IBulkEmailSentOps bulkEmailSentOps, IMailMessageUtils mailMessageUtils, IDateTime dateTime)
        {
            this.mailBox = mailBox;
            this.bulkEmailOps = bulkEmailOps;
            this.bulkEmailItemSentOps = bulkEmailSentOps;
            this.mailMessageUtils = mailMessageUtils;
            this.dateTimeUtils = dateTime;
        }

        /// <summary>
        /// Processes the email.
        /// </summary>
        /// <param name="gatewayMailMessage">
        /// The gateway mail message to be processed.
        /// </param>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            this.logger.LogDebug("Entered email processor for bulk emails.");
            try
            {
                // Stays null unless an attachment name matches, and null is what skips the bulk
                // step.
                byte[] infoData = null;

                foreach (IAttachment attachment in gatewayMailMessage.Attachments)
                {
                    string filename = attachment.Filename;
                    // Only the first match is used; it is removed from the message before any
                    // per-recipient copy is written, and the break ends the loop right after the
                    // removal.
                    if (StringUtils.EqualsInvariant(filename, ContextUtils.BULK_EMAIL_ATTACHMENT_NAME))
                    {
                        infoData = attachment.GetData();
                        gatewayMailMessage.RemoveAttachment(filename);
                        break;
                    }
                }

                if (infoData != null)
                {
                    // A parse failure or any failure while writing copies lands in the catch
                    // below; copies already written to the outgoing folder stay there.
                    BulkEmailInfo bulkInfo = JsonUtils.FromJson<BulkEmailInfo>(Encoding.UTF8.GetString(infoData));
                    this.CreateBulkEmailSentItems(gatewayMailMessage, bulkInfo);
                }
            }
            catch (Exception ex)
            {
                // Swallowed, so the caller still receives the message and can continue with it.
                this.logger.LogError(ex, "Failed to process bulk email");
            }

            return gatewayMailMessage;
        }

        private void CreateBulkEmailSentItems(IGatewayMailMessage gmm, BulkEmailInfo info)
        {
            // An empty entity type defaults to User; otherwise the text is parsed into the enum.
            var entityType = string.IsNullOrEmpty(gmm.BulkEntityType) ? EntityType.User : EquatableUtils.ParseEnum<EntityType>(gmm.BulkEntityType);
            var bulkEmailId = gmm.BulkEmailId;

            // Create a bulk email for all senders. If the bulk email as a whole exists, assign
            // it to the new sender with its content as a bulk email item sent.
            if (bulkEmailId == Guid.Empty)
            {
                // The label falls back to the subject, and the entity id is the sending user when
                // the type is User, otherwise the bulk entity id from the message.
                var bulkEmail = new BulkEmail
                {
                    Timestamp = this.dateTimeUtils.UtcNow,
                    Label = string.IsNullOrEmpty(info.Label) ? gmm.Subject : info.Label,
                    EntityType = entityType,
                    EntityId = entityType == EntityType.User ? gmm.UserId : gmm.BulkEntityId,
                    OwnerId = gmm.UserId,
                };
                bulkEmailId = this.bulkEmailOps.Save(bulkEmail);
                // The new id is stored on the message and saved, so a later pass over the same
                // message reuses this record instead of creating another.
                gmm.BulkEmailId = bulkEmailId;
                gmm.Save();
            }

            // Now add a bulk item for each email with its special contents
            var recipients = info.BulkRecipients;

            // With an empty recipient list nothing is written to the outgoing folder.
            var recCount = info.BulkRecipients.Count;
            // Subject and bodies are captured once as templates before the loop overwrites them on
            // the message.
            var subject = gmm.Subject;
            var bodyHtml = gmm.BodyHtmlText;
            var bodyText = gmm.BodyPlainText;
            for (int index = 0; index < recCount; index++)
            {
                // All three lists are cleared so each written copy has exactly one To recipient.
                gmm.ClearTo();
                gmm.ClearCc();
                gmm.ClearBcc();

                gmm.AddTo(recipients[index].EmailAddress, recipients[index].ReceiverName);
                // A fresh thread id per recipient, set on the message even when that recipient is
                // skipped below.
                string theadId = this.mailMessageUtils.CreateThreadId(null);
                gmm.ThreadId = theadId;

                // Each recipient starts from the original templates. For example, if the subject
                // holds a tag markup whose value is Ann for the first recipient and Bob for the
                // second, the second copy reads Bob, not Ann.
                var currentItem = new MergedEmailText { Subject = subject, BodyPlainText = bodyText, BodyHtmlText = bodyHtml };
                ProcessBulkEmailTags(currentItem, recipients[index]);

                gmm.Subject = currentItem.Subject;
                gmm.BodyPlainText = currentItem.BodyPlainText;
                gmm.BodyHtmlText = currentItem.BodyHtmlText;

                // A sent record is saved when none exists or the stored one is not marked sent
                // out, so only recipients already sent out are skipped.
                var sent = this.bulkEmailItemSentOps.Get(bulkEmailId, recipients[index].EntityType, recipients[index].EntityId);
                if (sent == null || !sent.IsSendOut)
                {
                    var bulkEmailSent = new BulkEmailSent()
                    {
                        Timestamp = this.dateTimeUtils.UtcNow,
                        BulkEmailId = bulkEmailId,
                        ThreadId = theadId,
                        EntityType = recipients[index].EntityType,
                        EntityId = recipients[index].EntityId,
                        IsPending = true
                    };
                    sent = bulkEmailSent;
                    var sentId = this.bulkEmailItemSentOps.Save(sent);

                    this.logger.LogDebug("Saved the bulk email item sent");
                    gmm.BulkEmailItemId = sentId;
                    // A new message id for each copy, built with a new Guid and the machine name.
                    gmm.MessageId = string.Format(GatewayConstants.MessageIdPattern, Guid.NewGuid(), Environment.MachineName);
                    // The same message object is reused, so after the loop it holds the values of
                    // the last recipient processed.
                    var fileName = gmm.SaveToDirectory(this.mailBox.Outgoing);

                    this.logger.LogDebug("Saved email file to: {file}", fileName);
                }
                else
                {
                    // skip this item - the email is already sent
                    continue;
                }
            }
        }

        /// <summary>
        /// Tags are applied in order to all three texts; a null or empty tag value removes the
        /// markup.
        /// </summary>
        private static void ProcessBulkEmailTags(MergedEmailText text, BulkRecipient recipient)
        {
            foreach (var tag in recipient.Tags)
            {
                var tagMaarkup = tag.MarkupText;
                var value = string.IsNullOrEmpty(tag.Value) ? string.Empty : tag.Value;
                text.Subject = ReplaceTagValue(value, tagMaarkup, text.Subject);
                text.BodyPlainText = ReplaceTagValue(value, tagMaarkup, text.BodyPlainText);
                text.BodyHtmlText = ReplaceTagValue(value, tagMaarkup, text.BodyHtmlText);
            }
        }

        private static string ReplaceTagValue(string value, string tagMarkup, string text)
        {
            // A missing body stays null, so a message without an HTML body keeps none.
            if (text == null)
            {
                return null;
            }

            // An empty value gives the same result as the general replace below: the markup is
            // deleted.
            if (string.IsNullOrEmpty(value))
            {
                return text.Replace(tagMarkup, string.Empty);
            }

            // string.Replace matches ordinally and replaces every occurrence; an empty markup
            // throws, and the outer catch in ProcessEmail logs it.
            return text.Replace(tagMarkup, value);
        }

        /// <summary>
        /// Class for merged email text.
        /// </summary>
        internal class MergedEmailText
        {
            public string Subject { get; set; }

            public string BodyPlainText { get; set; }

            public string BodyHtmlText { get; set; }
        }
    }
}
