/*
 * Records, for one gateway email, which contacts it relates to and which users should see it as a
 * new item, and writes both sets through the email DAO. ProcessEmail first loads the relations and
 * new-item entries already stored for the email id. It then builds only the missing ones: one
 * relation per listed relationship, one entry for the sender and one per recipient user. The user
 * ids collected from the relationships decide whether each entry is marked as known, so the
 * relationship loop must run before the entries are built. Both insert calls run once at the end.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Microsoft.Extensions.Logging;
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.ServerCluster.Relation;
    using PELDEBEX.Utils.Common;

    /// <summary>
    /// Email processor that creates the BBL item relations and new item entries for users.
    /// </summary>
    public class BBLProcessor : IEmailProcessor
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Instance of Email Dao.
        /// </summary>
        private readonly IEmailDao emailDao;

        /// <summary>
        /// Initializes a new instance of the <see cref="BBLProcessor"/> class.
        /// </summary>
        ///
        /// <param name="emailDao">
        /// Instance of Email Dao.
        /// </param>
        public BBLProcessor(IEmailDao emailDao)
        {
            this.emailDao = emailDao;
        }

        /// <summary>
        /// Processes the email.
        /// </summary>
        /// <param name="gatewayMailMessage">
        /// The gateway mail message to be processed.
        /// </param>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // The email id is used as the item id on every relation and entry built below.
            Guid itemId = gatewayMailMessage.EmailId;

            List<Guid> existingContactIds = new List<Guid>();
            var recipientUserIds = gatewayMailMessage.RecipientUserIdList;
            var newRelations = new List<ItemRelation>();
            // Stored relations and entries are loaded before anything is built, so reprocessing
            // the same email adds only what is missing.
            var existRelations = this.emailDao.GetExistEmailRelations(itemId);
            var items = new List<ItemNew>();
            // Only stored entries are checked against; entries built during this call are not
            // added to this list, so a user id that appears twice among the recipients yields two
            // entries.
            var existItems = this.emailDao.GetExistEmailItemsNew(itemId);

            // Create the email item relations for the BBL list
            if (gatewayMailMessage.HasRelations)
            {
                foreach (RelationShip relation in gatewayMailMessage.Relations)
                {
                    // Collected for every relationship, including ones already stored, so IsKnown
                    // below reflects the whole relationship list.
                    existingContactIds.Add(relation.UserId);
                    if (!EmailGatewayUtils.ExistsItemRelation(relation, existRelations))
                    {
                        // The contact is the left side and the email the right side, with the
                        // relationship's own direction.
                        ItemRelation entityRelation = new ItemRelation
                        {
                            LeftType = relation.ContactType,
                            LeftId = relation.ContactId,
                            RightType = ItemType.Email,
                            RightId = itemId,
                            Direction = relation.ItemDirection,
                        };
                        newRelations.Add(entityRelation);
                        Logger.LogDebug("BBLProcessor: Adding relation");
                    }
                }
            }

            // Create the email item new for the sender
            if (gatewayMailMessage.FromUserId != Guid.Empty)
            {
                // Only an incoming email gives an In entry; any other email direction makes the
                // sender's entry Out.
                ItemDirection direction = gatewayMailMessage.EmailDirection == EmailDirection.In ? ItemDirection.In : ItemDirection.Out;
                // Existence is keyed by user id and direction, so an existing entry with the other
                // direction does not block this one.
                if (!EmailGatewayUtils.ExistsItemNew(gatewayMailMessage.FromUserId, direction, existItems))
                {
                    // A sender entry starts read when outgoing and unread when incoming; IsKnown
                    // is true only when the sender was among the relationship user ids.
                    ItemNew itemNew = new ItemNew
                    {
                        Direction = direction,
                        ItemId = itemId,
                        IsKnown = existingContactIds.Contains(gatewayMailMessage.FromUserId),
                        IsRead = direction == ItemDirection.Out,
                        UserId = gatewayMailMessage.FromUserId,
                        ItemType = ItemType.Email
                    };
                    items.Add(itemNew);
                }
            }

            // Create the email item new for all the recipients
            if (recipientUserIds.Count > 0)
            {
                foreach (Guid userId in recipientUserIds)
                {
                    // Recipient entries are always In and start unread.
                    if (!EmailGatewayUtils.ExistsItemNew(userId, ItemDirection.In, existItems))
                    {
                        ItemNew itemNew = new ItemNew
                        {
                            Direction = ItemDirection.In,
                            ItemId = itemId,
                            IsKnown = existingContactIds.Contains(userId),
                            IsRead = false,
                            UserId = userId,
                            ItemType = ItemType.Email
                        };
                        items.Add(itemNew);
                    }
                }
            }

            // Called even when the list is empty; the DAO receives whatever was built.
            this.emailDao.InsertItemRelation(newRelations);

            this.emailDao.InsertItemNew(items);
            // The message is not modified here and is passed back as is.
            return gatewayMailMessage;
        }
    }
}
