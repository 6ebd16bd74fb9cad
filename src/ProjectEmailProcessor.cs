/*
 * Links an email to each project named by a bracketed ticket id in its subject. For every id that
 * resolves to a project, it gathers ItemRelation rows for the project folder, the sender, the
 * recipients and unknown external members, skipping any row that already exists for the email. It
 * then gathers per-user ItemNew rows for the sender and recipients and writes both lists through
 * IEmailDao. It returns the message instance it was given.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Common.Properties;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    ///     Core Logic below to process email
    /// </summary>
    public class ProjectEmailProcessor : IEmailProcessor
    {
        private static readonly ILogger Logger =
            AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// The only dependency: every lookup and both inserts go through it.
        /// </summary>
        private readonly IEmailDao _emailDao;

        public ProjectEmailProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            var emailId = gatewayMailMessage.EmailId;

            // Each bracketed token is tried, e.g. "[T1] re [T2]" yields T1 and T2. Tokens with no
            // matching project are skipped, so a subject with no known ticket writes nothing.
            foreach (var projectTicketId in EmailGatewayUtils.GetProjectTicketId(gatewayMailMessage.Subject))
            {
                var projectId = _emailDao.GetProjectIdFromTicketId(projectTicketId);
                if (projectId == Guid.Empty)
                {
                    continue;
                }

                var knownUserIdList = new List<Guid>();
                var recipientUserIdList = gatewayMailMessage.RecipientUserIdList;
                var relations = new List<ItemRelation>();
                // The existing relations are fetched once per ticket, before that ticket's
                // inserts.
                var existRelations = _emailDao.GetExistEmailRelations(emailId);

                if (gatewayMailMessage.HasRelations)
                {
                    foreach (var relationShip in gatewayMailMessage.Relations)
                    {
                        // Users named in the message's own relations count as known, and this list
                        // sets IsKnown on the ItemNew rows below. A user still counts as known
                        // when their relation already exists and is skipped.
                        knownUserIdList.Add(relationShip.UserId);
                        if (EmailGatewayUtils.ExistsItemRelation(relationShip, existRelations))
                        {
                            continue;
                        }

                        var relation = new ItemRelation
                        {
                            LeftType = relationShip.ContactType,
                            LeftId = relationShip.ContactId,
                            RightType = ItemType.Email,
                            RightId = emailId,
                            Direction = relationShip.ItemDirection,
                            IsRemoved = false
                        };
                        relations.Add(relation);
                        Logger.LogDebug(GatewayStrings.RelationAddedMessage);
                    }
                }

                {
                    // A probe with an empty user id is enough, because ExistsItemRelation compares
                    // only contact type, contact id and direction.
                    if (!EmailGatewayUtils.ExistsItemRelation(
                            new RelationShip(Guid.Empty, ItemDirection.Incoming, projectId, EntityType.ProjectFolder),
                            existRelations))
                    {
                        // The project folder is linked as incoming for every mail, whatever the
                        // email's direction.
                        var relation = new ItemRelation(EntityType.ProjectFolder, projectId, ItemType.Email, emailId,
                            ItemDirection.Incoming);
                        relations.Add(relation);
                    }
                }

                // An empty FromUserId skips the sender relation, the unknown-member checks on
                // recipient addresses and the sender's ItemNew row.
                if (gatewayMailMessage.FromUserId != Guid.Empty)
                {
                    var userContactId = _emailDao.GetUserSystemContactId(gatewayMailMessage.FromUserId);

                    if (!EmailGatewayUtils.ExistsItemRelation(new RelationShip(Guid.Empty, ItemDirection.Incoming,
                            userContactId, EntityType.User), existRelations))
                    {
                        var relation = new ItemRelation(EntityType.User, userContactId, ItemType.Email, emailId,
                            ItemDirection.Incoming);
                        relations.Add(relation);
                    }

                    // For each recipient address, the DAO decides from the project and sender
                    // whether it belongs to an unknown external member; such contacts are linked
                    // as outgoing.
                    foreach (var address in gatewayMailMessage.RecipientAddresses)
                    {
                        if (_emailDao.IsUnknownExternalMember(projectId, gatewayMailMessage.FromUserId, address,
                                out var recipientContact))
                        {
                            if (EmailGatewayUtils.ExistsItemRelation(new RelationShip(Guid.Empty, ItemDirection.Outgoing,
                                    recipientContact.Id, recipientContact.EntityType), existRelations))
                            {
                                continue;
                            }

                            var relation = new ItemRelation(recipientContact.EntityType, recipientContact.Id,
                                ItemType.Email, emailId, ItemDirection.Outgoing);
                            relations.Add(relation);
                        }
                    }
                }

                if (recipientUserIdList.Count > 0)
                {
                    foreach (var recipientUserId in recipientUserIdList)
                    {
                        var userContactId = _emailDao.GetUserSystemContactId(recipientUserId);

                        if (!EmailGatewayUtils.ExistsItemRelation(new RelationShip(Guid.Empty, ItemDirection.Incoming,
                                userContactId, EntityType.User), existRelations))
                        {
                            var relation = new ItemRelation(EntityType.User, userContactId, ItemType.Email, emailId,
                                ItemDirection.Incoming);
                            relations.Add(relation);
                        }

                        // The sender's address is checked once per recipient user, and any unknown
                        // external contact found is linked as incoming.
                        if (_emailDao.IsUnknownExternalMember(projectId, recipientUserId,
                                gatewayMailMessage.FromAddress, out var contact))
                        {
                            if (!EmailGatewayUtils.ExistsItemRelation(new RelationShip(Guid.Empty, ItemDirection.Incoming,
                                    contact.Id, contact.EntityType), existRelations))
                            {
                                var relation = new ItemRelation(contact.EntityType, contact.Id, ItemType.Email, emailId,
                                    ItemDirection.Incoming);
                                relations.Add(relation);
                            }
                        }
                    }
                }

                Logger.LogDebug(GatewayStrings.RelationsCollectedMessage);

                var newItems = new List<ItemNew>();
                var existItemNews = _emailDao.GetExistEmailItemsNew(emailId);
                if (gatewayMailMessage.FromUserId != Guid.Empty)
                {
                    // Only the sender's row follows the email direction: an outgoing mail's row is
                    // marked read, an incoming one unread.
                    var direction = gatewayMailMessage.EmailDirection == EmailDirection.Incoming
                        ? ItemDirection.Incoming
                        : ItemDirection.Outgoing;
                    if (EmailGatewayUtils.ExistsItemNew(gatewayMailMessage.FromUserId, direction, existItemNews) == false)
                    {
                        // IsKnown is true only when the sender appeared in the message's
                        // relations, e.g. a sender listed in Relations gets true, while one known
                        // only through FromUserId gets false.
                        var itemNew = new ItemNew
                        {
                            Direction = direction,
                            ItemId = emailId,
                            IsKnown = knownUserIdList.Contains(gatewayMailMessage.FromUserId),
                            IsRead = direction == ItemDirection.Outgoing,
                            UserId = gatewayMailMessage.FromUserId,
                            ItemType = ItemType.Email
                        };
                        newItems.Add(itemNew);
                    }
                }

                if (recipientUserIdList.Count > 0)
                {
                    foreach (var recipientUserId in recipientUserIdList)
                    {
                        // Each recipient gets an incoming, unread row, unless one is already among
                        // the rows loaded from the DAO before this pass.
                        if (!EmailGatewayUtils.ExistsItemNew(recipientUserId, ItemDirection.Incoming, existItemNews))
                        {
                            var itemNew = new ItemNew
                            {
                                Direction = ItemDirection.Incoming,
                                ItemId = emailId,
                                IsKnown = knownUserIdList.Contains(recipientUserId),
                                IsRead = false,
                                UserId = recipientUserId,
                                ItemType = ItemType.Email
                            };
                            newItems.Add(itemNew);
                        }
                    }
                }

                // Relations are written before ItemNew rows, once per resolved ticket, even when a
                // list is empty.
                _emailDao.InsertItemRelation(relations);

                _emailDao.InsertItemNew(newItems);
            }

            // The same instance comes back; this processor's only effects are the DAO writes.
            return gatewayMailMessage;
        }
    }
}
