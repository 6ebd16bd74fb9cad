/*
 * Builds the per-recipient notification record for an email that is already stored. It reads the
 * email by the message's EmailId, which EmailProcessor sets after its insert, and reads the
 * ItemNew rows saved for it. For each row it creates one EmailClientRecordItem that shares the
 * same Email and carries a calendar only when the mail cancels an event. If there are no rows, the
 * record is attached with no items.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Reflection;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using PELDEBEX.ServerCluster.Email;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    using Calendar = PELDEBEX.ServerCluster.Calendar.Calendar;
    using Event = PELDEBEX.Utils.Mail.Event;

    public class ImportEmailNotifyProcessor : IEmailProcessor
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IEmailDao _emailDao;

        public ImportEmailNotifyProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            Guid emailId = gatewayMailMessage.EmailId;
            EmailLong emailLong = _emailDao.ReadEmailLongByEmailId(emailId);
            // Find all relation
            var itemNew = _emailDao.GetExistEmailItemsNew(emailId);

            logger.LogDebug("ImportEmailNotifyProcessor relation number {EmailId}, {Count}", emailId, itemNew.Count);
            logger.LogDebug("ImportEmailNotifyProcessor subject {Subject}", gatewayMailMessage.Subject);
            logger.LogDebug("ImportEmailNotifyProcessor date {Date}", gatewayMailMessage.Date);

            // Import for each recipient
            var emailClientRecord = new EmailClientRecord();
            // QueryMailRelatedCalendar runs once per row, and each call repeats the same database
            // lookups, because its result depends only on the message.
            foreach (var eachItemNew in itemNew)
            {
                EmailClientRecordItem recordItem = new EmailClientRecordItem()
                {
                    Email = emailLong.Email,
                    ItemNew = eachItemNew,
                    Calendar = QueryMailRelatedCalendar(gatewayMailMessage)
                };
                emailClientRecord.Items.Add(recordItem);
            }
            gatewayMailMessage.EmailClientRecord = emailClientRecord;
            return gatewayMailMessage;
        }

        private Calendar QueryMailRelatedCalendar(IMailMessage mail)
        {
            if (mail.Event == null)
            {
                return null;
            }

            if (mail.Event.Method != CalendarMethod.CANCEL)
            {
                return null;
            }

            Event @event = mail.Event;

            var calendars = _emailDao.ReadCalendarsFromUID(@event.UID);
            if (calendars == null)
            {
                return null;
            }
            
            foreach (var calendar in calendars)
            {
                if (!string.IsNullOrEmpty(calendar.Organizer)
                    && mail.RecipientAddresses.Any(e => string.Compare(e, calendar.Organizer, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    Guid userId = _emailDao.GetUserIdFromEmailAddress(calendar.Organizer);

                    // Guid.Empty means the organizer address belongs to no user, so the calendar
                    // is rejected even if CreatedBy were empty.
                    if (userId != Guid.Empty && userId == calendar.CreatedBy)
                    {
                        return calendar;
                    }
                }
            }
            return null;
        }
    }
}
