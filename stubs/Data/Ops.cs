// Replaces the cluster's data operations (PELDEBEX.ServerCluster.Database *Ops) that EmailDao calls,
// on the SQLite store of Access (tables in src/Schema.sql). A user is referred to as an entity by
// its contact id (Users.ContactId), as the gateway's relations do.
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>A user: its id and its own (system) contact id.</summary>
    public class UserShort
    {
        public Guid Id { get; set; }
        public Guid ContactId { get; set; }
    }

    public class EmailAddress
    {
        public string Email { get; set; }
    }

    public static class EmailOps
    {
        public static EmailLong Read(Access access, Guid emailId)
        {
            return ToLong(access, ReadEmail(access, emailId));
        }

        /// <summary>The first stored email with this message id, or null.</summary>
        public static EmailLong ReadByMessageId(Access access, string messageId)
        {
            var emails = access.Read("select * from Emails where MessageId = @MessageId order by Timestamp limit 1",
                new Parameters { { "@MessageId", messageId } }, MapEmail);
            return ToLong(access, emails.FirstOrDefault());
        }

        public static bool IsMessageIdExists(Access access, string messageId)
        {
            return access.Load<long>("select count(*) from Emails where MessageId = @MessageId",
                new Parameters { { "@MessageId", messageId } }) > 0;
        }

        public static Guid GetOwnerId(Access access, Guid emailId)
        {
            return access.Load<Guid>("select OwnerId from Emails where Id = @Id", new Parameters { { "@Id", emailId } });
        }

        /// <summary>Stores the email and its attachments; sets and returns the new Id, sets Timestamp.</summary>
        public static Guid Insert(Access access, EmailLong emailLong)
        {
            var email = emailLong.Email;
            email.Id = Guid.NewGuid();
            email.Timestamp = DateTime.UtcNow;
            access.InTransaction(() =>
            {
                access.Execute("insert into Emails (Id, OwnerId, MessageId, Subject, FromAddress, FromName, ToAddress, ToName, SentOn, Size, "
                    + "Importance, HasAttachment, BinaryFileId, PreviewFileId, CalendarUID, Timestamp) values (@Id, @OwnerId, @MessageId, "
                    + "@Subject, @FromAddress, @FromName, @ToAddress, @ToName, @SentOn, @Size, @Importance, @HasAttachment, @BinaryFileId, "
                    + "@PreviewFileId, @CalendarUID, @Timestamp)", EmailParameters(email));
                foreach (var attachment in emailLong.Attachments)
                {
                    access.Execute("insert into EmailAttachments (EmailId, Name, Size, BinaryFileId) values (@EmailId, @Name, @Size, @BinaryFileId)",
                        new Parameters { { "@EmailId", email.Id }, { "@Name", attachment.Name }, { "@Size", attachment.Size }, { "@BinaryFileId", attachment.BinaryFileId } });
                }
            });
            return email.Id;
        }

        internal static Email.Email ReadEmail(Access access, Guid emailId)
        {
            return access.Read("select * from Emails where Id = @Id", new Parameters { { "@Id", emailId } }, MapEmail).FirstOrDefault();
        }

        internal static void Update(Access access, Email.Email email)
        {
            access.Execute("update Emails set OwnerId = @OwnerId, MessageId = @MessageId, Subject = @Subject, FromAddress = @FromAddress, "
                + "FromName = @FromName, ToAddress = @ToAddress, ToName = @ToName, SentOn = @SentOn, Size = @Size, Importance = @Importance, "
                + "HasAttachment = @HasAttachment, BinaryFileId = @BinaryFileId, PreviewFileId = @PreviewFileId, CalendarUID = @CalendarUID, "
                + "Timestamp = @Timestamp where Id = @Id", EmailParameters(email));
        }

        private static Parameters EmailParameters(Email.Email e)
        {
            return new Parameters
            {
                { "@Id", e.Id }, { "@OwnerId", e.OwnerId }, { "@MessageId", e.MessageId }, { "@Subject", e.Subject },
                { "@FromAddress", e.From }, { "@FromName", e.FromName }, { "@ToAddress", e.To }, { "@ToName", e.ToName },
                { "@SentOn", e.SentOn }, { "@Size", e.Size }, { "@Importance", e.Importance }, { "@HasAttachment", e.HasAttachment },
                { "@BinaryFileId", e.BinaryFileId }, { "@PreviewFileId", e.PreviewFileId }, { "@CalendarUID", e.CalendarUID },
                { "@Timestamp", e.Timestamp }
            };
        }

        private static Email.Email MapEmail(Row r)
        {
            return new Email.Email
            {
                Id = r.Get<Guid>("Id"), OwnerId = r.Get<Guid>("OwnerId"), MessageId = r.Get<string>("MessageId"),
                Subject = r.Get<string>("Subject"), From = r.Get<string>("FromAddress"), FromName = r.Get<string>("FromName"),
                To = r.Get<string>("ToAddress"), ToName = r.Get<string>("ToName"), SentOn = r.Get<DateTime>("SentOn"),
                Size = r.Get<long>("Size"), Importance = r.Get<Importance>("Importance"), HasAttachment = r.Get<bool>("HasAttachment"),
                BinaryFileId = r.Get<Guid>("BinaryFileId"), PreviewFileId = r.Get<Guid>("PreviewFileId"),
                CalendarUID = r.Get<string>("CalendarUID"), Timestamp = r.Get<DateTime>("Timestamp")
            };
        }

        private static EmailLong ToLong(Access access, Email.Email email)
        {
            if (email == null)
            {
                return null;
            }
            var attachments = access.Read("select * from EmailAttachments where EmailId = @EmailId", new Parameters { { "@EmailId", email.Id } },
                r => new EmailAttachment { Name = r.Get<string>("Name"), Size = r.Get<long>("Size"), BinaryFileId = r.Get<Guid>("BinaryFileId") });
            return new EmailLong { Email = email, Attachments = attachments, ItemRelations = ItemRelationOps.LoadAll(access, ItemType.Email, email.Id) };
        }
    }

    public static class ItemRelationOps
    {
        public static void Insert(Access access, IList<ItemRelation> itemRelations)
        {
            access.InTransaction(() =>
            {
                foreach (var r in itemRelations)
                {
                    access.Execute("insert into ItemRelations (LeftType, LeftId, RightType, RightId, Direction, IsRemoved) "
                        + "values (@LeftType, @LeftId, @RightType, @RightId, @Direction, @IsRemoved)",
                        new Parameters { { "@LeftType", r.LeftType }, { "@LeftId", r.LeftId }, { "@RightType", r.RightType },
                            { "@RightId", r.RightId }, { "@Direction", r.Direction }, { "@IsRemoved", r.IsRemoved } });
                }
            });
        }

        /// <summary>The relations (not removed) of one email or calendar.</summary>
        public static IList<ItemRelation> LoadAll(Access access, ItemType rightType, Guid rightId)
        {
            return access.Read("select * from ItemRelations where RightType = @RightType and RightId = @RightId and IsRemoved = 0",
                new Parameters { { "@RightType", rightType }, { "@RightId", rightId } },
                r => new ItemRelation(r.Get<EntityType>("LeftType"), r.Get<Guid>("LeftId"), r.Get<ItemType>("RightType"),
                    r.Get<Guid>("RightId"), r.Get<ItemDirection>("Direction")));
        }
    }

    public static class ItemNewOps
    {
        public static void Insert(Access access, IList<ItemNew> itemsNew)
        {
            access.InTransaction(() =>
            {
                foreach (var n in itemsNew)
                {
                    access.Execute("insert into ItemsNew (ItemId, ItemType, UserId, Direction, IsKnown, IsRead) "
                        + "values (@ItemId, @ItemType, @UserId, @Direction, @IsKnown, @IsRead)",
                        new Parameters { { "@ItemId", n.ItemId }, { "@ItemType", n.ItemType }, { "@UserId", n.UserId },
                            { "@Direction", n.Direction }, { "@IsKnown", n.IsKnown }, { "@IsRead", n.IsRead } });
                }
            });
        }

        public static IList<ItemNew> LoadAll(Access access, Guid itemId, ItemType itemType)
        {
            return access.Read("select * from ItemsNew where ItemId = @ItemId and ItemType = @ItemType",
                new Parameters { { "@ItemId", itemId }, { "@ItemType", itemType } },
                r => new ItemNew
                {
                    ItemId = r.Get<Guid>("ItemId"), ItemType = r.Get<ItemType>("ItemType"), UserId = r.Get<Guid>("UserId"),
                    Direction = r.Get<ItemDirection>("Direction"), IsKnown = r.Get<bool>("IsKnown"), IsRead = r.Get<bool>("IsRead")
                });
        }
    }

    public static class UserOps
    {
        /// <summary>The user with this id, or null. The flag of the cluster's call is not used by this store.</summary>
        public static UserShort UserFromUserId(Access access, Guid userId, bool flag)
        {
            return access.Read("select Id, ContactId from Users where Id = @Id", new Parameters { { "@Id", userId } }, MapUser).FirstOrDefault();
        }

        /// <summary>The user owning this address, or null.</summary>
        public static UserShort UserFromEmailAddress(Access access, string emailAddress)
        {
            return access.Read("select u.Id, u.ContactId from Users u join EmailAddresses a on a.EntityId = u.Id "
                + "where a.Email = @Email collate nocase limit 1", new Parameters { { "@Email", emailAddress?.Trim() } }, MapUser).FirstOrDefault();
        }

        private static UserShort MapUser(Row r) => new UserShort { Id = r.Get<Guid>("Id"), ContactId = r.Get<Guid>("ContactId") };
    }

    public static class ProjectOps
    {
        /// <summary>The project with this ticket id (e.g. "VFCP-123"), or null.</summary>
        public static Entity ProjectFromTicketId(Access access, string ticketId)
        {
            var id = access.Load<Guid?>("select Id from Projects where TicketId = @TicketId collate nocase", new Parameters { { "@TicketId", ticketId } });
            return id.HasValue ? new Entity(EntityType.Project, id.Value) : null;
        }
    }

    public static class EmailAddressOps
    {
        public static EmailAddress ReadUserDefaultEmailAddress(Access access, Guid userId)
        {
            return Default(access, "EntityId = @Id", userId);
        }

        /// <summary>The default address of a contact or user (by user id or contact id), or null.</summary>
        public static EmailAddress ReadDefault(Access access, Entity entity)
        {
            return entity == null ? null : Default(access, "EntityId = @Id or EntityId in (select Id from Users where ContactId = @Id)", entity.Id);
        }

        /// <summary>A contact of the user's contact list with this address, else a user owning it, else null.</summary>
        public static Entity FindSenderFromEmailAddress(Access access, Guid userId, string emailAddress)
        {
            var contactId = access.Load<Guid?>("select c.Id from Contacts c join EmailAddresses a on a.EntityId = c.Id "
                + "where c.OwnerId = @UserId and a.Email = @Email collate nocase limit 1",
                new Parameters { { "@UserId", userId }, { "@Email", emailAddress?.Trim() } });
            if (contactId.HasValue)
            {
                return new Entity(EntityType.Contact, contactId.Value);
            }
            var user = UserOps.UserFromEmailAddress(access, emailAddress);
            return user == null ? null : new Entity(EntityType.User, user.ContactId);
        }

        /// <summary>A shared contact (Contacts.IsShared) with this address, or null.</summary>
        public static Entity FindSharedSenderFromEmailAddress(Access access, Guid userId, string emailAddress)
        {
            var contactId = access.Load<Guid?>("select c.Id from Contacts c join EmailAddresses a on a.EntityId = c.Id "
                + "where c.IsShared = 1 and a.Email = @Email collate nocase limit 1", new Parameters { { "@Email", emailAddress?.Trim() } });
            return contactId.HasValue ? new Entity(EntityType.Contact, contactId.Value) : null;
        }

        /// <summary>A member of the project (EntityRelations from the project) with this address, or null.</summary>
        public static Entity GetProjectMemberFromEmailAddress(Access access, Guid projectId, string emailAddress)
        {
            return access.Read("select r.RightType, r.RightId from EntityRelations r join EmailAddresses a on a.EntityId = r.RightId "
                + "where r.LeftType = @Project and r.LeftId = @ProjectId and a.Email = @Email collate nocase limit 1",
                new Parameters { { "@Project", EntityType.Project }, { "@ProjectId", projectId }, { "@Email", emailAddress?.Trim() } },
                r => new Entity(r.Get<EntityType>("RightType"), r.Get<Guid>("RightId"))).FirstOrDefault();
        }

        private static EmailAddress Default(Access access, string condition, Guid id)
        {
            var email = access.Load<string>("select Email from EmailAddresses where " + condition + " order by IsDefault desc limit 1",
                new Parameters { { "@Id", id } });
            return email == null ? null : new EmailAddress { Email = email };
        }
    }

    public static class EntityRelationOps
    {
        /// <summary>The ids of the right-hand entities related to the left one.</summary>
        public static IList<Guid> LoadAllIds(Access access, EntityType leftType, Guid leftId, EntityType rightType, EntityRelationType type)
        {
            return access.Read("select RightId from EntityRelations where LeftType = @LeftType and LeftId = @LeftId "
                + "and RightType = @RightType and RelationType = @RelationType",
                new Parameters { { "@LeftType", leftType }, { "@LeftId", leftId }, { "@RightType", rightType }, { "@RelationType", type } },
                r => r.Get<Guid>("RightId"));
        }
    }

    public static class EntityOps
    {
        /// <summary>True for users, by type or by user id or contact id.</summary>
        public static bool IsSystemEntity(Access access, Entity entity)
        {
            return entity.EntityType == EntityType.User
                || access.Load<long>("select count(*) from Users where Id = @Id or ContactId = @Id", new Parameters { { "@Id", entity.Id } }) > 0;
        }

        public static bool InUserContactList(Access access, Guid userId, Entity entity)
        {
            return access.Load<long>("select count(*) from Contacts where Id = @Id and OwnerId = @UserId",
                new Parameters { { "@Id", entity.Id }, { "@UserId", userId } }) > 0;
        }
    }

    public static class CalendarOps
    {
        /// <summary>The calendars (with participants) that have this iCalendar UID.</summary>
        public static IList<Calendar.Calendar> ReadAll(Access access, string uid)
        {
            var calendars = access.Read("select * from Calendars where UID = @UID", new Parameters { { "@UID", uid } },
                r => new Calendar.Calendar
                {
                    Id = r.Get<Guid>("Id"), OwnerId = r.Get<Guid>("OwnerId"), CreatedBy = r.Get<Guid>("CreatedBy"),
                    Organizer = r.Get<string>("Organizer"), UID = r.Get<string>("UID"), MeetingStatus = r.Get<Calendar.MeetingStatus>("MeetingStatus")
                });
            foreach (var calendar in calendars)
            {
                calendar.Participants = access.Read("select * from CalendarParticipants where CalendarId = @CalendarId",
                    new Parameters { { "@CalendarId", calendar.Id } },
                    r => new Calendar.Participant { Email = r.Get<string>("Email"), Status = r.Get<Calendar.ParticipantStatus>("Status") });
            }
            return calendars;
        }

        /// <summary>Stores the calendar's fields and replaces its participants.</summary>
        public static void Update(Access access, Calendar.Calendar calendar)
        {
            access.InTransaction(() =>
            {
                access.Execute("update Calendars set OwnerId = @OwnerId, CreatedBy = @CreatedBy, Organizer = @Organizer, UID = @UID, "
                    + "MeetingStatus = @MeetingStatus where Id = @Id",
                    new Parameters { { "@Id", calendar.Id }, { "@OwnerId", calendar.OwnerId }, { "@CreatedBy", calendar.CreatedBy },
                        { "@Organizer", calendar.Organizer }, { "@UID", calendar.UID }, { "@MeetingStatus", calendar.MeetingStatus } });
                access.Execute("delete from CalendarParticipants where CalendarId = @CalendarId", new Parameters { { "@CalendarId", calendar.Id } });
                foreach (var participant in calendar.Participants ?? new List<Calendar.Participant>())
                {
                    access.Execute("insert into CalendarParticipants (CalendarId, Email, Status) values (@CalendarId, @Email, @Status)",
                        new Parameters { { "@CalendarId", calendar.Id }, { "@Email", participant.Email }, { "@Status", participant.Status } });
                }
            });
        }

        public static void UpdateMeetingStatus(Access access, string uid, Calendar.MeetingStatus status)
        {
            access.Execute("update Calendars set MeetingStatus = @MeetingStatus where UID = @UID",
                new Parameters { { "@MeetingStatus", status }, { "@UID", uid } });
        }

        /// <summary>The users subscribed to the owner's calendar.</summary>
        public static IList<Guid> GetSubscribers(Access access, Guid ownerId)
        {
            return access.Read("select UserId from CalendarSubscribers where OwnerId = @OwnerId", new Parameters { { "@OwnerId", ownerId } },
                r => r.Get<Guid>("UserId"));
        }
    }
}
