/*
 * Extends MailMessage with the data the gateway gathers while a message moves through its
 * processors: the sender and recipient user ids, stored file ids, classification flags,
 * attachments, relations and a client record. IsUnknown and StoreUserId are derived from these.
 * HasAttachment is computed once and then cached.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class GatewayMailMessage : MailMessage, IGatewayMailMessage
    {
        #region Private Variables
        Guid binaryFileId;
        Guid previewFileId;
        readonly IList<Guid> recipientUserIdList;

        IList<EmailAttachmentMsg> emailAttachments;
        EmailType type;
        Guid fromUserId;
        Guid emailId;

        #endregion
        #region Constructors
        public GatewayMailMessage()
        {
            emailAttachments = new List<EmailAttachmentMsg>();
            recipientUserIdList = new List<Guid>();
            Relations = new List<RelationShip>();
        }

        /// <summary>
        /// Both constructors create the same empty lists. Here the base message is built from the
        /// given file path.
        /// </summary>
        public GatewayMailMessage(string emlFile) : base(emlFile)
        {
            emailAttachments = new List<EmailAttachmentMsg>();
            recipientUserIdList = new List<Guid>();
            Relations = new List<RelationShip>();
        }
        #endregion

        #region Public Properties
        public Guid BinaryFileId
        {
            get { return binaryFileId; }
            set { binaryFileId = value; }
        }

        public Guid PreviewFileId
        {
            get { return previewFileId; }
            set { previewFileId = value; }
        }

        public IList<Guid> RecipientUserIdList
        {
            get { return recipientUserIdList; }
        }
        /// <summary>
        /// The &amp;&amp; operators bind tighter than ||, so a message is unknown when it has
        /// neither a sender address nor To recipients, or when it has no sender user id and no
        /// recipient user ids. For example, a message with a sender address but no resolved user
        /// ids at all is unknown.
        /// </summary>
        public bool IsUnknown
        {
            get
            {
                return (string.IsNullOrWhiteSpace(FromAddress) && To.Count == 0) ||
                       FromUserId == Guid.Empty && RecipientUserIdList.Count == 0;
            }
        }

        public IList<EmailAttachmentMsg> EmailAttachments
        {
            get => emailAttachments;
            set => emailAttachments = value;
        }

        public EmailType Type
        {
            get => type;
            set => type = value;
        }
        /// <summary>
        /// Prefers the sender's user id. When that is empty it falls back to the first recipient
        /// id, and it returns Guid.Empty when there are none.
        /// </summary>
        public Guid StoreUserId
        {
            get
            {
                if (FromUserId != Guid.Empty) return FromUserId;

                return RecipientUserIdList.Count == 0 ? Guid.Empty : RecipientUserIdList[0];
            }
        }

        public Guid FromUserId
        {
            get => fromUserId;
            set => fromUserId = value;
        }
        public Guid EmailId
        {
            get => emailId;
            set => emailId = value;
        }

        public IList<RelationShip> Relations { get; }

        public bool HasRelations => Relations.Count != 0;

        public EmailClientRecord EmailClientRecord { get; set; }

        private bool? _hasAttachment = null;

        /// <summary>
        /// The first read stores base.HasAttachment and later reads return the stored value. It is
        /// never reset, and the property has no setter.
        /// </summary>
        public override bool HasAttachment
        {
            get => (bool)(this._hasAttachment ?? (this._hasAttachment = base.HasAttachment));
        }

        #endregion
    }
}
