/*
 * Turns the relationships and users gathered on the message into stored relation and ItemNew rows
 * for the email. Pairs that are already stored for that email are skipped, so running it again
 * adds nothing. Relations link each contact to the email. ItemNew rows give the sender one entry
 * and each recipient user an InBound entry, with IsKnown set when that user also appears in a
 * relationship. Then both lists are inserted, UpdateEmailOwnerId is called, and the context user
 * header is filled if it was empty.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class NormalEmailProcessor : IEmailProcessor
    {
        private readonly IEmailDao _emailDao;

        public NormalEmailProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            Guid emailId = gatewayMailMessage.EmailId;

            List<Guid> userIdList = new List<Guid>();
            List<Relation.ItemRelation> newItemRelations = new List<Relation.ItemRelation>();

            if (gatewayMailMessage.HasRelations)
            {
                // Existing relations are loaded only when the message has relations to compare
                // against.
                var existEmailRelations = _emailDao.GetExistEmailRelations(emailId);
                foreach (var relationShip in gatewayMailMessage.Relations)
                {
                    // Every relationship's user is collected, even when the relation already
                    // exists, because the list decides IsKnown on the ItemNew rows below.
                    userIdList.Add(relationShip.UserId);

                    if (!EmailGatewayUtils.ExistsItemRelation(relationShip, existEmailRelations))
                    {
                        Relation.ItemRelation newItemRelation = new Relation.ItemRelation()
                        {
                            LeftType = relationShip.ContactType,
                            LeftId = relationShip.ContactId,
                            RightType = ItemType.Email,
                            RightId = emailId,
                            Direction = relationShip.ItemDirection,
                            IsRemoved = false
                        };
                        newItemRelations.Add(newItemRelation);
                    }
                }
            }

            // The sender is the timeline owner when FromUserId is set. Otherwise the first
            // recipient in list order is used, and with neither the owner stays Guid.Empty.
            Guid timelineItemOwnerUserId = Guid.Empty;

            List<PELDEBEX.ServerCluster.Relation.ItemNew> newItemNews = new List<Relation.ItemNew>();
            var existItemNews = _emailDao.GetExistEmailItemsNew(emailId);
            if (gatewayMailMessage.FromUserId != Guid.Empty)
            {
                timelineItemOwnerUserId = gatewayMailMessage.FromUserId;
                // Only an explicit InBound direction gives the sender an InBound entry. None and
                // OutBound both become OutBound.
                var itemDirection = (gatewayMailMessage.EmailDirection == EmailDirection.InBound ? ItemDirection.InBound : ItemDirection.OutBound);

                if (!EmailGatewayUtils.ExistsItemNew(gatewayMailMessage.FromUserId, itemDirection, existItemNews))
                {
                    Relation.ItemNew newItemNew = new Relation.ItemNew()
                    {
                        Direction = itemDirection,
                        ItemId = emailId,
                        IsKnown = userIdList.Contains(gatewayMailMessage.FromUserId),
                        IsRead = itemDirection == ItemDirection.OutBound,
                        UserId = gatewayMailMessage.FromUserId,
                        ItemType = ItemType.Email
                    };
                    newItemNews.Add(newItemNew);
                }
            }

            var recipientUserIdList = gatewayMailMessage.RecipientUserIdList;
            if (recipientUserIdList.Count > 0)
            {
                foreach (Guid recipientUserId in recipientUserIdList)
                {
                    if (timelineItemOwnerUserId == Guid.Empty)
                    {
                        timelineItemOwnerUserId = recipientUserId;
                    }

                    // Each recipient is checked only for an existing InBound row. A user listed
                    // both as sender and as recipient can therefore get two rows with different
                    // directions.
                    if (!EmailGatewayUtils.ExistsItemNew(recipientUserId, ItemDirection.InBound, existItemNews))
                    {
                        Relation.ItemNew newItemNew = new Relation.ItemNew()
                        {
                            Direction = ItemDirection.InBound,
                            ItemId = emailId,
                            IsKnown = userIdList.Contains(recipientUserId),
                            IsRead = false,
                            UserId = recipientUserId,
                            ItemType = ItemType.Email
                        };
                        newItemNews.Add(newItemNew);
                    }
                }
            }
            //Insert into database
            if (ContextHeader.GetHeader<Guid>(AppConstants.UserIdHeader) == Guid.Empty)
            {
                // This fills the header only when no earlier step set it. EmailProcessor, for
                // example, sets it to the owner before inserting.
                ContextHeader.AddHeader(AppConstants.UserIdHeader, timelineItemOwnerUserId);
            }
            // Both inserts are called even when their lists are empty.
            _emailDao.InsertItemRelation(newItemRelations);
            _emailDao.InsertItemNew(newItemNews);            
            _emailDao.UpdateEmailOwnerId(emailId);

            return gatewayMailMessage;
        }
    }
}
