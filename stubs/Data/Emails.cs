// Replaces the cluster's email entities (PELDEBEX.ServerCluster.Email): the stored email with its
// attachments, client notification records, import progress, bulk mail records and their store
// interfaces; and the outgoing mail request (PELDEBEX.ServerCluster.Email.Item).
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;

namespace PELDEBEX.ServerCluster.Email
{
    /// <summary>A stored email (row of table Emails).</summary>
    public class Email
    {
        public Guid Id { get; set; }
        public Guid OwnerId { get; set; }
        public string MessageId { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public DateTime SentOn { get; set; }
        public long Size { get; set; }
        public Importance Importance { get; set; }
        public bool HasAttachment { get; set; }
        public Guid BinaryFileId { get; set; }
        public Guid PreviewFileId { get; set; }
        public string CalendarUID { get; set; }
        /// <summary>UTC time the email was stored.</summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>An email with its attachments and item relations.</summary>
    public class EmailLong
    {
        public Email Email { get; set; }
        public IList<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
        public IList<ItemRelation> ItemRelations { get; set; } = new List<ItemRelation>();
    }

    public class EmailAttachment
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public Guid BinaryFileId { get; set; }
    }

    /// <summary>Same member names as the mail side's Importance.</summary>
    public enum Importance
    {
        Low,
        Normal,
        High
    }

    /// <summary>Client notification payload: new email entries and the entities the email relates to.</summary>
    public class EmailClientRecord
    {
        public EmailClientRecord()
        {
        }

        public EmailClientRecord(EmailClientRecordItem item, IList<Entity> parentEntities)
        {
            Items.Add(item);
            ParentEntities = parentEntities;
        }

        public List<EmailClientRecordItem> Items { get; set; } = new List<EmailClientRecordItem>();
        public IList<Entity> ParentEntities { get; set; } = new List<Entity>();
    }

    public class EmailClientRecordItem
    {
        public Email Email { get; set; }
        public ItemNew ItemNew { get; set; }
        public PELDEBEX.ServerCluster.Calendar.Calendar Calendar { get; set; }
    }

    public enum EmailImportProgressRecordType
    {
        ArchiveUploading,
        Progress
    }

    /// <summary>Client notification payload for the progress of a mail import.</summary>
    public class EmailImportProgressRecord
    {
        public EmailImportProgressRecordType EmailImportProgressRecordType { get; set; }
        public int Total { get; set; }
        public string Message { get; set; }
        public bool Complete { get; set; }
        public int Failed { get; set; }
        public int Successful { get; set; }
    }

    /// <summary>A bulk mailing (row of table BulkEmails).</summary>
    public class BulkEmail
    {
        public Guid Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string Label { get; set; }
        public EntityType EntityType { get; set; }
        public Guid EntityId { get; set; }
        public Guid OwnerId { get; set; }
    }

    /// <summary>The bulk mailing's copy for one recipient (row of table BulkEmailsSent).</summary>
    public class BulkEmailSent
    {
        public Guid Id { get; set; }
        public DateTime Timestamp { get; set; }
        public Guid BulkEmailId { get; set; }
        public string ThreadId { get; set; }
        public EntityType EntityType { get; set; }
        public Guid EntityId { get; set; }
        /// <summary>The stored copy of the sent mail.</summary>
        public Guid EmailId { get; set; }
        public bool IsPending { get; set; }
        public bool IsSendOut { get; set; }
        public bool IsRead { get; set; }
        public bool IsReply { get; set; }
    }

    /// <summary>The bulk-info JSON attachment of a bulk mail.</summary>
    public class BulkEmailInfo
    {
        public string Label { get; set; }
        public IList<BulkRecipient> BulkRecipients { get; set; } = new List<BulkRecipient>();
    }

    public class BulkRecipient
    {
        public string EmailAddress { get; set; }
        public string ReceiverName { get; set; }
        public EntityType EntityType { get; set; }
        public Guid EntityId { get; set; }
        public IList<BulkEmailTag> Tags { get; set; } = new List<BulkEmailTag>();
    }

    /// <summary>A merge tag: MarkupText in subject and bodies is replaced by Value.</summary>
    public class BulkEmailTag
    {
        public string MarkupText { get; set; }
        public string Value { get; set; }
    }

    public interface IBulkEmailOps
    {
        /// <summary>Stores the bulk email and returns its new id.</summary>
        Guid Save(BulkEmail bulkEmail);
    }

    /// <summary>Store of sent records; the lookups return null when nothing matches.</summary>
    public interface IBulkEmailSentOps
    {
        BulkEmailSent Get(Guid id);
        BulkEmailSent Get(string threadId);
        BulkEmailSent Get(Guid bulkEmailId, EntityType entityType, Guid entityId);
        /// <summary>Finds the record whose stored email has this message id.</summary>
        BulkEmailSent GetByMessageId(string messageId);
        Guid Save(BulkEmailSent bulkEmailSent);
        void Update(BulkEmailSent bulkEmailSent);
    }
}

namespace PELDEBEX.ServerCluster.Email.Item
{
    /// <summary>A request to send a mail, also carried as JSON in a MessageEventArgs.</summary>
    [Serializable]
    public class MailMsgShort
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public EmailBodyType EmailBodyType { get; set; }
        public IList<MailMsgAttachment> Attachments { get; set; } = new List<MailMsgAttachment>();
    }

    [Serializable]
    public class MailMsgAttachment
    {
        public Guid BinaryFileId { get; set; }
        public OutgoingEmailAttachmentType FileType { get; set; }
    }

    public enum EmailBodyType
    {
        Html,
        PlainText
    }

    public enum OutgoingEmailAttachmentType
    {
        Inline,
        Attachment
    }
}
