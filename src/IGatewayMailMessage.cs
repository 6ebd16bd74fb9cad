using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Interface of gateway mail message
    /// </summary>
    public interface IGatewayMailMessage : IMailMessage, IDisposable
    {

        /// <summary>
        /// Is this email an unknow email.
        /// </summary>
        bool IsUnknown { get; }

        /// <summary>
        /// The email type
        /// </summary>
        EmailType Type { get; set; }

        /// <summary>
        /// MailFrom in SMTP, the envelope information, this is PELDEBEX user ID
        /// </summary>
        Guid FromUserId { get; set;}

        /// <summary>
        /// PELDEBEX users in recipients
        /// </summary>
        IList<Guid> RecipientUserIdList { get; }

        /// <summary>
        /// The related entities
        /// </summary>
        IList<RelationShip> Relations { get; }

        /// <summary>
        /// Has any relationship to a PELDEBEX entity
        /// </summary>
        bool HasRelations { get; }

        /// <summary>
        /// The Email ID
        /// </summary>
        Guid EmailId { get; set; }

        /// <summary>
        /// The binary file id of service
        /// </summary>
        Guid BinaryFileId { get; set; }

        /// <summary>
        /// Id of HTML preview file
        /// </summary>
        Guid PreviewFileId { get; set; }

        /// <summary>
        /// The binary file of attachments
        /// </summary>
        IList<EmailAttachmentMsg> EmailAttachments { get; }

        /// <summary>
        /// Settable, like the ids above, so it can be filled in after the message is built.
        /// </summary>
        EmailClientRecord EmailClientRecord { get; set; }
    }
}
