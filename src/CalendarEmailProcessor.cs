/*
 * Applies calendar replies and cancellations carried by an email to stored calendar data.
 * ProcessEmail dispatches on the event method: CREATE updates participant statuses, and CANCEL
 * marks the meeting cancelled by its UID. Any other method, or a message without an event, passes
 * through unchanged. For responses, the stored calendars sharing the event's UID are searched for
 * one whose organizer address is among the message recipients and resolves to the calendar owner's
 * user id. Only that calendar is updated and written back. Failures inside either branch are
 * logged rather than thrown.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    using System;
    using System.Linq;
    using Microsoft.Extensions.Logging;
    using PELDEBEX.ServerCluster.Calendar;
    using PELDEBEX.Utils.Common;
    using PELDEBEX.Utils.Mail;
    using PELDEBEX.Utils.Mail.DotNetMail;
    using ParticipationStatus = PELDEBEX.Utils.Mail.ParticipationStatus;

    /// <summary>
    /// The calendar email processor.
    /// </summary>
    public class CalendarEmailProcessor : IEmailProcessor
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()
            ?.DeclaringType);

        /// <summary>
        /// The email dao.
        /// </summary>
        private readonly IEmailDao emailDao;

        /// <summary>
        /// Initializes a new instance of the <see cref="CalendarEmailProcessor"/> class.
        /// </summary>
        /// <param name="emailDao">
        /// The email dao.
        /// </param>
        public CalendarEmailProcessor(IEmailDao emailDao)
        {
            this.emailDao = emailDao;
        }

        /// <summary>
        /// The process email.
        /// </summary>
        /// <param name="gatewayMailMessage">
        /// The gateway mail message.
        /// </param>
        /// <returns>
        /// The <see cref="IGatewayMailMessage"/>.
        /// </returns>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // Messages without a calendar event pass through untouched.
            if (gatewayMailMessage.Event == null)
            {
                return gatewayMailMessage;
            }

            // Methods other than CREATE and CANCEL fall through with no calendar change.
            if (gatewayMailMessage.Event.Method == CalendarMethod.CREATE)
            {
                this.ProcessResponses(gatewayMailMessage);
            }
            else if (gatewayMailMessage.Event.Method == CalendarMethod.CANCEL)
            {
                this.ProcessEventCanceled(gatewayMailMessage);
            }

            return gatewayMailMessage;
        }

        private void ProcessEventCanceled(IMailMessage mailMessage)
        {
            try
            {
                var e = mailMessage.Event;
                // The status is set by UID alone, so it applies to whatever records share that
                // UID.
                this.emailDao.UpdateMeetingStatus(e.UID, MeetingStatus.Cancelled);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Event canceled");
            }
        }

        /// <summary>
        /// The process responses.
        /// </summary>
        /// <param name="mailMessage">
        /// The mail message.
        /// </param>
        private void ProcessResponses(IMailMessage mailMessage)
        {
            try
            {
                var e = mailMessage.Event;
                var attendees = e.Attendees;
                // A reply with no attendees carries no statuses, so nothing is read or written.
                if (attendees == null || attendees.Count == 0)
                {
                    return;
                }

                var calendars = this.emailDao.ReadCalendarsFromUID(e.UID);
                if (calendars == null || calendars.Count == 0)
                {
                    return;
                }

                var organizerUserId = Guid.Empty;
                Calendar calendarItem = null;
                foreach (Calendar tmpCalendarItem in calendars)
                {
                    // The organizer is compared case-insensitively with the raw recipient
                    // addresses, and the first calendar that passes both checks is chosen.
                    if (!string.IsNullOrEmpty(tmpCalendarItem.Organizer) && mailMessage.RecipientAddresses.Any(
                            r =>
                                string.Compare(
                                    r,
                                    tmpCalendarItem.Organizer,
                                    System.StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        var id = this.emailDao.GetUserIdFromEmailAddress(tmpCalendarItem.Organizer);
                        // A calendar whose owner is not the organizer's user is passed over, so
                        // another user's copy of the event is not updated here.
                        if (id != Guid.Empty && id == tmpCalendarItem.OwnerId)
                        {
                            calendarItem = tmpCalendarItem;
                            organizerUserId = id;
                            break;
                        }
                    }
                }

                // If no calendar qualifies, nothing is written.
                if (organizerUserId == Guid.Empty || calendarItem == null)
                {
                    return;
                }

                var participants = calendarItem.Participants;
                foreach (var part in participants)
                {
                    foreach (var attendee in attendees)
                    {
                        // The attendee address is normalized through GetEmailAddress before it is
                        // compared. The inner loop does not stop at a match, so when several
                        // attendees match one participant, the last one wins.
                        if (
                            StringUtils.EqualsInvariant(
                                part.Email,
                                EmailGatewayUtils.GetEmailAddress(attendee.Email)))
                        {
                            // A status outside these four leaves the participant's stored status
                            // as it was.
                            ParticipationStatus status = attendee.Status;
                            if (status == ParticipationStatus.Accepted)
                            {
                                part.Status = ParticipantStatus.Accepted;
                            }
                            else if (status == ParticipationStatus.Declined)
                            {
                                part.Status = ParticipantStatus.Declined;
                            }
                            else if (status == ParticipationStatus.NeedsAction)
                            {
                                part.Status = ParticipantStatus.NeedsAction;
                            }
                            else if (status == ParticipationStatus.Tentative)
                            {
                                part.Status = ParticipantStatus.Tentative;
                            }
                        }
                    }
                }

                // Written back once, even when no participant matched.
                calendarItem.Participants = participants;
                this.emailDao.UpdateCalendar(calendarItem);
            }
            catch (Exception ex)
            {
                // Logged only; the message is still returned to the caller.
                this.logger.LogError(ex, "Failed to process responses");
            }
        }
    }
}
