/*
 * Works out which users and contacts an email involves and records them on the message. A message
 * counts as outgoing when it is marked OutBound, or when its direction is None and the From
 * address belongs to the message's user. Outgoing mail sets FromUserId and gets one OutBound
 * relationship for each recipient that is a known contact. Any other mail adds the user as a
 * recipient and gets an InBound relationship when the sender is a contact.
 */
using System;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Email;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class ImportRelationshipProcessor : IEmailProcessor
    {
        private readonly IEmailDao _emailDao;

        public ImportRelationshipProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            string fromEmail = gatewayMailMessage.FromAddress;
            if (gatewayMailMessage.EmailDirection == EmailDirection.OutBound 
                || (gatewayMailMessage.EmailDirection == EmailDirection.None && _emailDao.IsEmailAddressBelongToUser(fromEmail, gatewayMailMessage.UserId)))
            {
                // Normal case For Outbound Email
                gatewayMailMessage.FromUserId = gatewayMailMessage.UserId;

                foreach (string recipient in gatewayMailMessage.RecipientAddresses)
                {
                    // Contacts are looked up from FromUserId's point of view. Recipients that are
                    // not contacts produce no relationship.
                    if (_emailDao.GetContactFromEmailAddress(gatewayMailMessage.FromUserId, recipient, out Guid findContactId, out EntityType entityType))
                    {
                        RelationShip relationShip = new RelationShip(gatewayMailMessage.FromUserId, ItemDirection.OutBound, findContactId, entityType);
                        gatewayMailMessage.Relations.Add(relationShip);
                    }
                }
            }
            else
            {
                // For incoming emails
                gatewayMailMessage.RecipientUserIdList.Add(gatewayMailMessage.UserId);

                if (_emailDao.GetContactFromEmailAddress(gatewayMailMessage.UserId, fromEmail, out Guid contactId, out EntityType contactType))
                {
                    RelationShip relationShip = new RelationShip(gatewayMailMessage.UserId, ItemDirection.InBound, contactId, contactType);
                    gatewayMailMessage.Relations.Add(relationShip);
                }
            }
            return gatewayMailMessage;
        }
    }
}
