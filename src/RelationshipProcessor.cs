/*
 * Works out which user a gateway mail belongs to and links it to that user's contacts. The user
 * comes from the message itself or, failing that, from the sending account's address. An outgoing
 * mail marks the user as sender and looks up every recipient address. Any other mail adds the user
 * as a recipient and looks up the sender address. Each contact found becomes a RelationShip in the
 * message's Relations, and the same message object is returned, changed in place.
 */
using System;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class RelationshipProcessor : IEmailProcessor
    {
        private readonly IEmailDao _emailDao;

        public RelationshipProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // Guid.Empty means no user was set on the message, so the sending account's address is
            // mapped to a user instead.
            var usrId = gatewayMailMessage.UserId == Guid.Empty
                ? _emailDao.GetUserIdFromEmailAddress(gatewayMailMessage.FromAccount)
                : gatewayMailMessage.UserId;

            // When neither source yields a user, the message goes on with no relations and no user
            // ids added.
            if (usrId != Guid.Empty)
            {
                // Every value other than Outgoing is treated as Incoming.
                var direction = gatewayMailMessage.EmailDirection == EmailDirection.Outgoing
                    ? ItemDirection.Outgoing
                    : ItemDirection.Incoming;
                if (direction == ItemDirection.Outgoing)
                {
                    gatewayMailMessage.FromUserId = usrId;
                    foreach (var recipientAddress in gatewayMailMessage.RecipientAddresses)
                    {
                        // An address with no matching contact is skipped; an address listed twice
                        // adds two relations when found.
                        if (_emailDao.GetContactFromEmailAddress(usrId, recipientAddress, out var sourceId,
                                out var sourceType))
                        {
                            var relationShip = new RelationShip(usrId, direction, sourceId, sourceType);
                            gatewayMailMessage.Relations.Add(relationShip);
                        }
                    }
                }
                else
                {
                    gatewayMailMessage.RecipientUserIdList.Add(usrId);
                    if (_emailDao.GetContactFromEmailAddress(usrId, gatewayMailMessage.FromAddress, out var sourceId,
                            out var sourceType))
                    {
                        var relationShip = new RelationShip(usrId, direction, sourceId, sourceType);
                        gatewayMailMessage.Relations.Add(relationShip);
                    }
                }
            }

            return gatewayMailMessage;
        }
    }
}
