/*
 * Declares the data-access contract for reading and storing email records, item relations and
 * new-item rows, mapping email addresses to users, contacts and entities, checking for duplicate
 * or project emails, and reading or updating calendar meetings. Lookups are keyed by message ID,
 * email or item ID, user ID, email address, ticket ID or calendar UID.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;

namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Interface of email dao class
    /// </summary>
    public interface IEmailDao {

        EmailLong ReadEmailLongByMessageId(string messageId);

        EmailLong ReadEmailLongByEmailId(Guid emailId);

        void InsertItemRelation(IList<ItemRelation> itemRelations);

        void InsertItemNew(IList<ItemNew> itemsNew);

        IList<ItemNew> GetExistEmailItemsNew(Guid itemId);

        IList<ItemRelation> GetExistEmailRelations(Guid itemId);

        Guid GetUserSystemContactId(Guid userId);

        bool IsDuplicatedEmail(string messageId);

        bool IsProjectEmail(string subject);

        string ReadUserDefaultEmailAddress(Guid userId);

        Guid GetProjectIdFromTicketId(string ticketId);

        Guid InsertEmailLong(EmailLong emailLong);

        Guid GetUserIdFromEmailAddress(string emailAddress);

        bool IsEmailAddressBelongToUser(string emailAddress, Guid userId);

        /// <summary>
        /// Try-style lookup: the bool result reports whether a contact was found, while the
        /// contact's ID and entity type come back through out parameters.
        /// </summary>
        bool GetContactFromEmailAddress(
            Guid userId, string emailAddress,
            out Guid contactId, out EntityType contactType);

        string ReadDefaultEmailAddress(Entity entity);

        Entity FindEntityFromEmailAddress(Guid userId, string emailAddress);

        IList<Guid> ListAllEntityRelationIds(EntityType leftType, Guid leftId,
            EntityType rightType, EntityRelationType type);

        /// <summary>
        /// Get email Capture Account
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <returns></returns>
        EmailAccount GetEmailCaptureAccount(string emailAddress);

        /// <summary>
        /// One UID can match several calendars, so the result is a list.
        /// </summary>
        IList<PELDEBEX.ServerCluster.Calendar.Calendar> ReadCalendarsFromUID(string uid);

        void UpdateCalendar(PELDEBEX.ServerCluster.Calendar.Calendar calendar);

        void UpdateMeetingStatus(string uid, MeetingStatus status);

        /// <summary>
        /// Besides the bool result, hands back the matching entity through the out parameter.
        /// </summary>
        bool IsUnknownExternalMember(Guid projectId, Guid userId, string emailAddress, out Entity entity);

        void UpdateEmailOwnerId(Guid itemId);

        IList<Guid> GetContactIdByClientId(string clientId);
    }
}
