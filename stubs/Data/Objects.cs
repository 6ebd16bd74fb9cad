// Replaces the cluster's core entities: PELDEBEX.ServerCluster.Object (entity references, item
// types, directions), .Relation (item relations, timeline entries) and .Calendar (stored meetings).
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>A reference to a person, user, contact, project or project folder.</summary>
    public class Entity
    {
        public Entity(EntityType entityType, Guid id)
        {
            EntityType = entityType;
            Id = id;
        }

        public Guid Id { get; }
        public EntityType EntityType { get; }
    }

    public enum EntityType
    {
        Person,
        User,
        Contact,
        Project,
        ProjectFolder
    }

    public enum ItemType
    {
        Email,
        Calendar
    }

    /// <summary>Four spellings of two directions; the aliases have equal values.</summary>
    public enum ItemDirection
    {
        None = 0,
        In = 1,
        Out = 2,
        Incoming = In,
        InBound = In,
        LeftToRight = In,
        Outgoing = Out,
        OutBound = Out,
        RightToLeft = Out
    }
}

namespace PELDEBEX.ServerCluster.Relation
{
    /// <summary>Links an entity (left) to an email or calendar (right).</summary>
    public class ItemRelation
    {
        public ItemRelation()
        {
        }

        public ItemRelation(EntityType leftType, Guid leftId, ItemType rightType, Guid rightId, ItemDirection direction)
        {
            LeftType = leftType;
            LeftId = leftId;
            RightType = rightType;
            RightId = rightId;
            Direction = direction;
        }

        public EntityType LeftType { get; set; }
        public Guid LeftId { get; set; }
        public ItemType RightType { get; set; }
        public Guid RightId { get; set; }
        public ItemDirection Direction { get; set; }
        public bool IsRemoved { get; set; }
    }

    /// <summary>One user's timeline entry for a new item.</summary>
    public class ItemNew
    {
        public Guid ItemId { get; set; }
        public ItemType ItemType { get; set; }
        public Guid UserId { get; set; }
        public ItemDirection Direction { get; set; }
        public bool IsKnown { get; set; }
        public bool IsRead { get; set; }
    }

    public enum EntityRelationType
    {
        Member
    }
}

namespace PELDEBEX.ServerCluster.Calendar
{
    /// <summary>A stored meeting.</summary>
    public class Calendar
    {
        public Guid Id { get; set; }
        public Guid OwnerId { get; set; }
        public Guid CreatedBy { get; set; }
        public string Organizer { get; set; }
        public string UID { get; set; }
        public MeetingStatus MeetingStatus { get; set; }
        public IList<Participant> Participants { get; set; } = new List<Participant>();
    }

    public class Participant
    {
        public string Email { get; set; }
        public ParticipantStatus Status { get; set; }
    }

    public enum ParticipantStatus
    {
        NeedsAction,
        Accepted,
        Declined,
        Tentative
    }

    public enum MeetingStatus
    {
        None,
        Active,
        Cancelled
    }

    public enum CalendarMessageType
    {
        MeetingUpdate
    }

    /// <summary>Client notification payload for a changed meeting.</summary>
    public class CalendarClientRecord
    {
        public CalendarClientRecord(CalendarMessageType messageType, Guid ownerId, Calendar calendar, IList<Entity> attendees)
        {
            MessageType = messageType;
            OwnerId = ownerId;
            Calendar = calendar;
            Attendees = attendees;
        }

        public CalendarMessageType MessageType { get; }
        public Guid OwnerId { get; }
        public Calendar Calendar { get; }
        public IList<Entity> Attendees { get; }
    }
}
