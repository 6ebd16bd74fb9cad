using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Email Notify Service.
    /// </summary>
    public class EmailNotifyProcessor : IEmailProcessor
    {
        private static readonly ILogger LOGGER = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IEmailDao myEmailDao;
        private readonly IEmailGatewaySettings myEmailGatewaySettings;
        private readonly IMessageDeliver myMessageDeliver;

        public EmailNotifyProcessor(IMessageDeliver messageDeliver, IEmailGatewaySettings emailGatewaySettings, IEmailDao emailDao)
        {
            this.myMessageDeliver = messageDeliver;
            this.myEmailDao = emailDao;
            this.myEmailGatewaySettings = emailGatewaySettings;
        }

        /// <summary>
        /// (Interface) Notify Email
        /// </summary>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // Read email with ItemRelation from FloEmailId
            Guid emailId = gatewayMailMessage.EmailId;

            // Read email long with attachments and item relations
            EmailLong emailLong = this.myEmailDao.ReadEmailLongByEmailId(emailId);

            // Parent entities from item relations
            IList<Entity> parentEntities = emailLong.ItemRelations.Select(e => new Entity(e.LeftType, e.LeftId)).ToList();

            // Read EmailItemsNew from Email Id
            IList<ItemNew> emailItemsNew = this.myEmailDao.GetExistEmailItemsNew(emailId);

            // Log debug
            LOGGER.LogDebug("ProcessEmail: EmailId = {0}, EmailItemNew Count = {1}.", emailId, emailItemsNew.Count);

            // Send EmailItemsNew to each user
            foreach (ItemNew emailItemNew in emailItemsNew)
            {
                // Received mail notifies only sender-side items and sent mail only recipient-side
                // items; any other direction passes through both checks.
                if (gatewayMailMessage.EmailDirection == EmailDirection.IncomingOnly && emailItemNew.Direction == ItemDirection.RightToLeft)
                {
                    // Ignore Recipient Item
                    continue;
                }

                if (gatewayMailMessage.EmailDirection == EmailDirection.OutgoingOnly && emailItemNew.Direction == ItemDirection.LeftToRight)
                {
                    // Ignore Sender Item
                    continue;
                }

                // An empty user id means the mail is not tied to one user, so every remaining item
                // is notified; otherwise only that user's item.
                if (gatewayMailMessage.UserId != Guid.Empty && gatewayMailMessage.UserId != emailItemNew.UserId)
                {
                    // Ignore new receiver
                    continue;
                }

                // Notify to Client
                EmailClientRecordItem emailClientRecordItem = new EmailClientRecordItem
                {
                    Email = emailLong.Email,
                    ItemNew = emailItemNew,
                    Calendar = this.ParseCalendar(gatewayMailMessage),
                };

                // EmailClientRecord
                EmailClientRecord emailClientRecord = new EmailClientRecord(emailClientRecordItem, parentEntities);

                // Temporary message type for notification (Not same like it of outlook message type: EmailNew, EmailUpdate, EmailDrop)
                // will be drop after send, then re-insert again, corresponding to strategy of Notification in Context, Setting Up & PersonalWorkspace
                // #TaskID526 --> 12
                MessageEventArgs messageEventArgs = new MessageEventArgs(MessageType.EmailNew, emailClientRecord)
                {
                    MessageType = MessageType.EmailNew,
                    ToUserIds = new List<Guid> { emailItemNew.UserId },
                };

                // Send Message to EmailNotifyQueue
                this.myMessageDeliver.SendMessage(this.myEmailGatewaySettings.ClientNotifyQueuePath, EmailGatewayConstants.NotifyQueueLabel, messageEventArgs);
            }

            return gatewayMailMessage;
        }

        /// <summary>
        /// Parse calendar from event
        /// </summary>
        private ServerCluster.Calendar.Calendar ParseCalendar(IMailMessage msg)
        {
            // 1. Exist Event
            if (msg.Event == null)
            {
                return null;
            }

            // 2. Create New Event
            // Request
            if (msg.Event.Method != CalendarMethod.Request)
            {
                return null;
            }

            // Event
            Event evt = msg.Event;

            // Calendars from UID
            IList<ServerCluster.Calendar.Calendar> calendars = this.myEmailDao.ReadCalendarsFromUID(evt.UID);
            // An empty list falls through the loop and also returns null.
            if (calendars == null) { return null; }

            // Find the Calendar matched with my criteria
            foreach (ServerCluster.Calendar.Calendar calendar in calendars)
            {
                // A calendar is chosen only when its organizer is among the recipients and that
                // address maps to the user who created it; the first such calendar wins.
                if (!string.IsNullOrEmpty(calendar.Organizer) && msg.RecipientAddresses.Any(e => string.Compare(e, calendar.Organizer, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    // UserId
                    Guid userId = this.myEmailDao.GetUserIdFromEmailAddress(calendar.Organizer);
                    if (userId != Guid.Empty && userId == calendar.CreatedBy) { return calendar; }
                }
            }

            return null;
        }
    }
}
