/*
 * Data access for an email gateway: most methods open their own Access via Access.NewAccess() in a
 * using block, call a static Ops helper and return its result, so no connection or transaction is
 * shared between calls. Most of them log a failure and rethrow it as a DatabaseException carrying
 * the original as inner exception, but several have no try block and let exceptions pass through
 * as they are. Address-to-user lookups ask the email capture account service first and fall back
 * to user records. UpdateCalendar saves the calendar and then pushes a change notice to the client
 * queue named in the injected settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.Account;
using PELDEBEX.ServerCluster.Account.Core;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Message.Queue.Interface;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class EmailDao : IEmailDao
    {
        private readonly IEmailGatewaySettings _emailGatewaySettings;
        /// <summary>
        /// The logger category is the declaring type of the method running the initializer, which
        /// is EmailDao.
        /// </summary>
        private readonly ILogger _logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        public EmailDao(IEmailGatewaySettings emailGatewaySettings)
        {
            _emailGatewaySettings = emailGatewaySettings;
        }

    public EmailLong ReadEmailLongByMessageId(string messageId)
    {
      // The Access is disposed when the using block ends, whether the read returns or throws.
      using (var access = Access.NewAccess())
      {
        try
        {
          return EmailOps.ReadByMessageId(access, messageId);
        }
        catch (Exception e)
        {
          // Logging and then wrapping means callers only ever see a DatabaseException here, with
          // the database error kept as the inner exception.
          _logger.LogError(e, "An error occurred while Read Email with MessageId");
          throw new DatabaseException("An error occurred while Read Email with MessageId", e);
        }
      }
    }

        public EmailLong ReadEmailLongByEmailId(Guid emailId)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    return EmailOps.Read(access, emailId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while Read Email with emailId");
                    throw new DatabaseException("An error occurred while Read Email with emailId", e);
                }
            }
        }

    public void InsertItemRelation(IList<ItemRelation> itemRelations)
    {
      using (var access = Access.NewAccess())
      {
        try
        {
          ItemRelationOps.Insert(access, itemRelations);
          return;
        }
        catch (Exception e)
        {
          _logger.LogError(e, "An error occurred while Insert Item Relations");
          throw new DatabaseException("An error occurred while Insert Item Relations", e);
        }
      }
    }

    public void InsertItemNew(IList<ItemNew> itemsNew)
    {
      // The debug loop runs before any Access is opened, so a null list throws
      // NullReferenceException here and is not wrapped as a DatabaseException.
      foreach (var itemNew in itemsNew)
      {
        _logger.LogDebug("ItemId: {0} ItemType: {1} IsKnown:{2}", itemNew.ItemId, itemNew.ItemType, itemNew.IsKnown);
      }

      using (var access = Access.NewAccess())
      {
        try
        {
          ItemNewOps.Insert(access, itemsNew);
          return;
        }
        catch (Exception e)
        {
          _logger.LogError(e, "An error occurred while Insert Email Items news");
          throw new DatabaseException("An error occurred while Insert Email Items news", e);
        }
      }
    }

        public IList<ItemNew> GetExistEmailItemsNew(Guid itemId)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    // ItemNewOps.LoadAll takes the item id before the item type, while
                    // ItemRelationOps.LoadAll in GetExistEmailRelations takes them in the reverse
                    // order.
                    return ItemNewOps.LoadAll(access, itemId, ItemType.Email);
                }
                catch (Exception e)
                {
            _logger.LogError(e, "An error occurred while load Email Item News");
                    throw new DatabaseException("An error occurred while load Email Item News", e);
                }
            }
        }

        public IList<ItemRelation> GetExistEmailRelations(Guid itemId)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    return ItemRelationOps.LoadAll(access, ItemType.Email, itemId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while load item relations");
                    throw new DatabaseException("An error occurred while load item relations", e);
                }
            }
        }

        public Guid GetUserSystemContactId(Guid userId)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    // A missing user or a user without a contact both give Guid.Empty, so callers
                    // must treat Empty as "no contact".
                    var userShort = UserOps.UserFromUserId(access, userId, true);
                    return userShort?.ContactId ?? Guid.Empty;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while ");
                    throw new DatabaseException("An error occurred while ", e);
                }
            }
        }

        public bool IsDuplicatedEmail(string messageId)
        {
            if (string.IsNullOrWhiteSpace(messageId))
                return false; //webForm email does not have message id.
            using (var access = Access.NewAccess())
            {
                try
                {
                    return EmailOps.IsMessageIdExists(access, messageId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while check Duplicated Email");
                    throw new DatabaseException("An error occurred while check Duplicated Email", e);
                }
            }
        }

        //check keyword such as *[VFCP*]* case not sensitive.
        public bool IsProjectEmail(string subject)
        {
            // Subject must not be null, since IndexOf is called on it outside the try block. The
            // bracket prefixes are a case-insensitive pre-filter: "Re: [vfcp..." passes it, and a
            // subject with none of the three prefixes returns false without opening an Access.
            if (subject.IndexOf("[VFCP", StringComparison.OrdinalIgnoreCase)>=0
                || subject.IndexOf("[PELDEBEX", StringComparison.OrdinalIgnoreCase) >= 0
                || subject.IndexOf("[DPR-P", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                using (var access = Access.NewAccess())
                {
                    try
                    {
                        // Returns true on the first extracted ticket id that resolves to a
                        // project; it returns false if no ids are extracted or none match.
                        foreach (var ticketId in EmailGatewayUtils.GetProjectTicketId(subject))
                        {
                            if (ProjectOps.ProjectFromTicketId(access, ticketId) != null)
                                return true;
                        }
                        return false;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occurred while check email subject match Project Ticket Id");
                        throw new DatabaseException(
                            "An error occurred while check email subject match Project Ticket Id", e);
                    }
                }
            }
            return false;
        }

        public string ReadUserDefaultEmailAddress(Guid userId)
        {
            using (var access = Access.NewAccess())
            {
                // There is no try block, so any failure, including one from reading Email on the
                // lookup result, reaches the caller unwrapped.
                return EmailAddressOps.ReadUserDefaultEmailAddress(access, userId).Email;
            }
        }

        public Guid GetProjectIdFromTicketId(string ticketId)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    var project = ProjectOps.ProjectFromTicketId(access, ticketId);
                    // Guid.Empty means no project has this ticket id.
                    return project?.Id ?? Guid.Empty;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while read project from ticket id");
                    throw new DatabaseException("An error occurred while read project from ticket id", e);
                }
            }
        }

    public Guid InsertEmailLong(EmailLong emailLong)
    {
      using (var access = Access.NewAccess())
      {
        try
        {
          return EmailOps.Insert(access, emailLong);
        }
        catch (Exception e)
        {
          _logger.LogError(e, "An error occurred while insert Email");
          throw new DatabaseException("An error occurred while insert Email", e);
        }
      }
    }

    public Guid GetUserIdFromEmailAddress(string emailAddress)
    {
      try
      {
        // The capture account lookup is inside the try, so a failure in the service is also
        // wrapped. An account whose OwnerId is Guid.Empty does not count as a match and falls
        // through to the user record lookup.
        var emailAccount = GetEmailCaptureAccount(emailAddress);
        if (emailAccount != null && emailAccount.OwnerId != Guid.Empty)
          return emailAccount.OwnerId;
        using (var access = Access.NewAccess())
        {
          var userShort = UserOps.UserFromEmailAddress(access, emailAddress);
          return userShort?.Id ?? Guid.Empty;
        }
      }
      catch (Exception e)
      {
        _logger.LogError(e, "An error occurred while read user id from email address");
        throw new DatabaseException("An error occurred while read user id from email address", e);
      }
    }

        public bool IsEmailAddressBelongToUser(string emailAddress, Guid userId)
        {
            // Same order as GetUserIdFromEmailAddress but without wrapping. An account owned by
            // someone else does not end the check: if the account belongs to user A but the user
            // record for the address is user B, asking about B still returns true.
            var emailAccount = GetEmailCaptureAccount(emailAddress);
            if (emailAccount != null && emailAccount.OwnerId == userId)
                return true;
            using (var access = Access.NewAccess())
            {
                var userShort = UserOps.UserFromEmailAddress(access, emailAddress);
                if (userShort != null && userShort.Id == userId)
                    return true;
                return false;
            }
        }


    public bool GetContactFromEmailAddress(Guid userId, string emailAddress, out Guid contactId, out EntityType contactType)
    {
      using (var access = Access.NewAccess())
      {
        try
        {
          // Personal senders are tried before shared ones, and both lookups use the trimmed
          // address. A null address throws inside the try and is wrapped.
          var sender = EmailAddressOps.FindSenderFromEmailAddress(access, userId, emailAddress.Trim());
          if (sender == null)
          {
            sender = EmailAddressOps.FindSharedSenderFromEmailAddress(access, userId, emailAddress.Trim());
            if (sender == null)
            {
              // Out parameters must be set on every path. On a miss they are set to Guid.Empty and
              // Person, so the return value, not contactType, tells whether anything was found.
              contactId = Guid.Empty;
              contactType = EntityType.Person;
              return false;
            }
            else
            {
              _logger.LogDebug("{0} is shared account", emailAddress);
            }
          }
          // sender comes from whichever of the two lookups succeeded.
          contactId = sender.Id;
          contactType = sender.EntityType;
          return true;
        }
        catch (Exception e)
        {
          _logger.LogError(e, "An error occurred while read user id from email address");
          throw new DatabaseException("An error occurred while read user id from email address", e);
        }
      }
    }

        public string ReadDefaultEmailAddress(Object.Entity entity)
        {
            using (var access = Access.NewAccess())
            {
                var emailAddress = EmailAddressOps.ReadDefault(access, entity);
                // Returns null when the entity has no default address.
                return emailAddress?.Email;
            }
        }

        public Object.Entity FindEntityFromEmailAddress(Guid userId, string emailAddress)
        {
            using (var access = Access.NewAccess())
            {
                // Unlike GetContactFromEmailAddress, the address is passed on without trimming.
                return EmailAddressOps.FindSenderFromEmailAddress(access, userId, emailAddress);
            }
        }

        public IList<Guid> ListAllEntityRelationIds(EntityType leftType, Guid leftId, EntityType rightType,
            EntityRelationType type)
        {
            using (var access = Access.NewAccess())
            {
                return EntityRelationOps.LoadAllIds(access, leftType, leftId, rightType, type);
            }
        }

        public EmailAccount GetEmailCaptureAccount(string emailAddress)
        {
            // The service is resolved from the Spring application context on each call rather than
            // injected. The result is returned as is, and callers in this class test it for null.
            var service = ContextRegistry.GetContext().GetObject<IEmailAccountService>();
            return service.FindByEmailAddress(emailAddress);
        }
        
        public void UpdateCalendar(Calendar.Calendar calendar)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    // If the update fails, the method throws, so the notification below is only
                    // attempted after a successful save.
                    CalendarOps.Update(access, calendar);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while update calendar");
                    throw new DatabaseException("An error occurred while update calendar", e);
                }
                
                //Notify UI, beacuse this update is from imap sync. I.e. meeting accepted/decline from attendee
                try
                {
                    // Recipients are the owner's subscribers plus the owner. The list is not
                    // de-duplicated.
                    var ids = new List<Guid>();
                    ids.AddRange(CalendarOps.GetSubscribers(access, calendar.OwnerId));
                    ids.Add(calendar.OwnerId);
                    // Each item relation of the calendar is turned into an attendee entity from
                    // its left-hand type and id.
                    IList<Object.Entity> attendees = ItemRelationOps.LoadAll(access, ItemType.Calendar, calendar.Id)
                                                                    .Select(t => new Object.Entity(t.LeftType, t.LeftId))
                                                                    .ToList();
                    var record = new CalendarClientRecord(CalendarMessageType.MeetingUpdate, calendar.OwnerId, calendar,
                                                          attendees);
                    // The notice goes to the queue path read from settings, addressed to the
                    // collected user ids.
                    ProcessMessage.SendMessage(_emailGatewaySettings.ClientNotifyQueuePath,
                                               "EmailDao: Meeting Updated", new MessageEventArgs(MessageType.CalendarRecordChanged, record)
                                               {
                                                   ToUserIds = ids,
                                               });
                    _logger.LogDebug("EmailDao: notification sent. calendar id: {0}", record.Calendar.Id);
                }
                catch (Exception e)
                {
                    // Notification errors are logged and swallowed, so a saved calendar is never
                    // reported as a failed update.
                    _logger.LogError(e, "An error occurred while notify clients calendar updated "+ e.Message);
                }
            }
        }

        public IList<Calendar.Calendar> ReadCalendarsFromUID(string uid)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    return CalendarOps.ReadAll(access, uid);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while update calendar");
                    throw new DatabaseException("An error occurred while update calendar", e);
                }
            }
        }

        /// <summary>
        /// Update Meeting Status From iMap
        /// </summary>
        public void UpdateMeetingStatus(string uid, MeetingStatus status)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    // The status is applied by UID rather than by calendar id.
                    CalendarOps.UpdateMeetingStatus(access, uid, status);
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while update calendar with status");
                    throw new DatabaseException("An error occurred while update calendar with status", e);
                }
            }
        }
        
        public bool IsUnknownExternalMember(Guid projectId, Guid userId, string emailAddress, out Object.Entity entity)
        {
            using (var access = Access.NewAccess())
            {
                try
                {
                    // The entity counts as unknown only if it is found, is not a system entity and
                    // is not in the user's contact list.
                    entity = EmailAddressOps.GetProjectMemberFromEmailAddress(access, projectId, emailAddress);
                    //only shows as unknown if entity is not a systems entity and is not in the owners contact list
                    if (entity != null && !EntityOps.IsSystemEntity(access, entity) && !EntityOps.InUserContactList(access, userId, entity))
                        return true;
                    // A false result always comes with a null entity, even when a member was
                    // found. For example, a system entity gives false and null.
                    entity = null;
                    return false;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An error occurred while determining if entity is a unknown external member of shared project pc/sla");
                    throw new DatabaseException("An error occurred while determining if entity is a unknown external member of shared project pc/sla", e);
                }
            }
        }

        public void UpdateEmailOwnerId(Guid itemId)
        {
            using (var access = Access.NewAccess())
            {
                // An email with no owner is left untouched. No step here is wrapped, so any
                // database error reaches the caller as is.
                var emailOwner = EmailOps.GetOwnerId(access, itemId);
                if (emailOwner != Guid.Empty)
                {
                    var sql = "select count(*) from EmailsUsers where EmailId = @EmailId";
                    var param = new Parameters();
                    param.Add("@EmailId", itemId);
                    // The count is the number of EmailsUsers rows for the email. With 1 row the
                    // owner stays. With 2 or more the email is read, its OwnerId set to Guid.Empty
                    // and saved.
                    if (access.Load<int>(sql, param) > 1)
                    {
                        //this email has been resolved, we've already updated other shared sla, so we can update OwnerId to null
                        var email = EntityDao<ServerCluster.Email.Email>.Read(access, itemId);
                        email.OwnerId = Guid.Empty;
                        EntityDao<ServerCluster.Email.Email>.Update(access, email);
                    }
                }
            }
        }
        public IList<Guid> GetContactIdByClientId(string clientId)
        {
            using (var access = Access.NewAccess())
            {
                // Maps a client id to the users registered for it and returns their ContactId
                // values. An unknown client id yields an empty list.
                var sql =
                    @"select ContactId from Users where Id in (select UserId from UserClients where ClientId = @ClientId)";
                var param = new Parameters();
                param.Add("@ClientId", clientId);
                access.Query(sql, param);
                // LoadList takes no query, so it reads the result of the Query call made just
                // before it on the same Access. The two calls must stay in this order.
                return access.LoadList<Guid>();
            }
        }   
        
    }
}
