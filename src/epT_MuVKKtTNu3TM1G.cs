using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;
using PELDEBEX.ServerCluster.Email.Interface;
using PELDEBEX.ServerCluster.Email.Item;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property.Interface;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Common.Properties;
using PELDEBEX.Utils.Mail.Interface;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    ///     Core Logic below to process email
    /// </summary>
    public class ProjectEmailProcessor : IEmailProcessor
    {
        private static readonly ILogger Logger =
            AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IEmailDao _emailDao;

        public ProjectEmailProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            var emailId = gatewayMailMessage.EmailId;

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
                var existRelations = _emailDao.GetExistEmailRelations(emailId);

                if (gatewayMailMessage.HasRelations)
                {
                    foreach (var relationShip in gatewayMailMessage.Relations)
                    {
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
                    if (!EmailGatewayUtils.ExistsItemRelation(
                            new RelationShip(Guid.Empty, ItemDirection.Incoming, projectId, EntityType.ProjectFolder),
                            existRelations))
                    {
                        var relation = new ItemRelation(EntityType.ProjectFolder, projectId, ItemType.Email, emailId,
                            ItemDirection.Incoming);
                        relations.Add(relation);
                    }
                }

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
                    var direction = gatewayMailMessage.EmailDirection == EmailDirection.Incoming
                        ? ItemDirection.Incoming
                        : ItemDirection.Outgoing;
                    if (EmailGatewayUtils.ExistsItemNew(gatewayMailMessage.FromUserId, direction, existItemNews) == false)
                    {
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

                _emailDao.InsertItemRelation(relations);

                _emailDao.InsertItemNew(newItems);
            }

            return gatewayMailMessage;
        }
    }

    public class RelationshipProcessor : IEmailProcessor
    {
        private readonly IEmailDao _emailDao;

        public RelationshipProcessor(IEmailDao emailDao)
        {
            _emailDao = emailDao;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            var usrId = gatewayMailMessage.UserId == Guid.Empty
                ? _emailDao.GetUserIdFromEmailAddress(gatewayMailMessage.FromAccount)
                : gatewayMailMessage.UserId;

            if (usrId != Guid.Empty)
            {
                var direction = gatewayMailMessage.EmailDirection == EmailDirection.Outgoing
                    ? ItemDirection.Outgoing
                    : ItemDirection.Incoming;
                if (direction == ItemDirection.Outgoing)
                {
                    gatewayMailMessage.FromUserId = usrId;
                    foreach (var recipientAddress in gatewayMailMessage.RecipientAddresses)
                    {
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

    public class UnknownEmailProcessor : IEmailProcessor
    {
        private static readonly ILogger Logger =
            AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IMailBox _mailBox;

        public UnknownEmailProcessor(IMailBox mailBox)
        {
            _mailBox = mailBox;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            Logger.LogDebug(GatewayStrings.MovingUnknownMessage);
            var unknownFileName = string.Format(GatewayStrings.UnknownFileNameFormat, _mailBox.Unknown,
                Path.GetFileName(gatewayMailMessage.Filename), Path.DirectorySeparatorChar);
            File.Copy(gatewayMailMessage.Filename, unknownFileName, true);
            File.Delete(gatewayMailMessage.Filename);
            Logger.LogDebug(GatewayStrings.MovedUnknownMessage);
            return gatewayMailMessage;
        }
    }

    public class EmailGatewayStorageManager : IFileStorageManager
    {
        private readonly IMailBox _mailBox;

        public EmailGatewayStorageManager(IMailBox mailBox)
        {
            _mailBox = mailBox;
        }

        public Guid Save(string fileName, TransferFileInfo transferFileInfo)
        {
            if (string.Compare(Path.GetDirectoryName(fileName), _mailBox.Client, StringComparison.OrdinalIgnoreCase) ==
                0)
            {
                string destFolder;
                if (fileName.EndsWith(GatewayStrings.OutgoingFileSuffix, StringComparison.InvariantCultureIgnoreCase) &&
                    !fileName.EndsWith(GatewayStrings.OutgoingExcludedSuffix,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    destFolder = _mailBox.Outgoing;
                }
                else
                {
                    if (fileName.EndsWith(GatewayStrings.SyncFileSuffix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        destFolder = _mailBox.Sync;
                    }
                    else
                    {
                        destFolder = _mailBox.Incoming;
                    }
                }

                var destPath = Path.Combine(destFolder, Path.GetFileName(fileName));
                File.Move(fileName, destPath);
            }

            if (string.Compare(Path.GetDirectoryName(Path.GetDirectoryName(fileName)), _mailBox.Client,
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (fileName.EndsWith(GatewayStrings.ArchiveFileSuffix, StringComparison.InvariantCultureIgnoreCase))
                {
                    var projectFolder = Path.Combine(_mailBox.Import, Path.GetFileName(Path.GetDirectoryName(fileName)));
                    var destPath = Path.Combine(projectFolder, Path.GetFileName(fileName));

                    if (!Directory.Exists(projectFolder))
                    {
                        Directory.CreateDirectory(projectFolder);
                    }

                    File.Move(fileName, destPath);

                    // Clean up the temp folder which received the archive
                    Disk.SafeDeleteDirectory(Path.GetDirectoryName(fileName));
                }

                return Guid.Empty;
            }

            return Guid.Empty;
        }

        public string SaveTempFile(string fileName)
        {
            return null;
        }

        public Guid Copy(Guid binaryFileId, TransferFileInfo transferFileInfo)
        {
            return Guid.Empty;
        }

        public void Copy(Guid srcBinaryFileId, Guid destBinaryFileId)
        {
        }

        public string GetFilename(Guid binaryFileId)
        {
            return null;
        }

        /// <summary>
        ///     Return a file name for saving a binary
        /// </summary>
        /// <param name="transferFileInfo">Information of the transfered file</param>
        /// <returns>File name with full path</returns>
        public string GetFilename(TransferFileInfo transferFileInfo)
        {
            string destFolder;
            if (transferFileInfo.LocalFilePath.EndsWith(GatewayStrings.ArchiveFileSuffix,
                    StringComparison.OrdinalIgnoreCase) &&
                !transferFileInfo.LocalFilePath.EndsWith(GatewayStrings.ArchiveExcludedSuffix,
                    StringComparison.OrdinalIgnoreCase))
            {
                // this is archive file, create a temp folder for it
                destFolder = Path.Combine(_mailBox.Client, Guid.NewGuid().ToString());
            }
            else
            {
                destFolder = _mailBox.Client;
            }

            return Path.Combine(destFolder, Path.GetFileName(transferFileInfo.LocalFilePath));
        }

        public Guid Duplicate(Guid binaryFileId)
        {
            return Guid.Empty;
        }

        public string GetDepotPath()
        {
            return null;
        }
    }

    public class EmailGatewayUtils
    {
        public static IList<string> GetProjectTicketId(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
            {
                return new List<string>();
            }

            IList<string> callerIds = new List<string>();

            var startIdx = 0;

            while (true)
            {
                startIdx = subject.IndexOf('[', startIdx) + 1;
                if (startIdx == 0)
                {
                    break;
                }

                var endIdx = subject.IndexOf(']', startIdx);
                if (endIdx < 0)
                {
                    break;
                }

                var callerId = subject.Substring(startIdx, endIdx - startIdx);
                callerIds.Add(callerId);
                startIdx = endIdx; // continue to search
            }

            return callerIds;
        }

        /// <summary>
        /// Determine if one recipient and direction in recipientUserIdList
        ///    Though we may already have similar one item in the list already,
        /// we still think we have similar item. Reason: because IsKnown of
        /// ItemNew could be changed when an email was adding to a ticket,
        /// in this case, we have to trigger the change after the email is added to the new ticket.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="direction"></param>
        /// <param name="existItemNews"></param>
        /// <returns></returns>
        public static bool ExistsItemNew(Guid userId,
            ItemDirection direction,
            IEnumerable<ItemNew> existItemNews)
        {
            if (existItemNews == null)
            {
                return false;
            }

            return existItemNews.Any(n => n.UserId == userId && n.Direction == direction);
        }

        public static bool ExistsItemRelation(RelationShip relationShip, IEnumerable<ItemRelation> existRelations)
        {
            if (existRelations == null)
            {
                return false;
            }

            // direction and contact id is the same
            return existRelations.Any(r =>
                r.LeftType == relationShip.ContactType && r.LeftId == relationShip.ContactId &&
                r.Direction == relationShip.ItemDirection);
        }

        public static string GetEmailAddress(string combineAddress)
        {
            if (combineAddress == null)
            {
                return null;
            }

            var result = RegEx.findEmailAddresses(combineAddress);
            if (result.Length == 1)
            {
                return result[0];
            }

            return combineAddress;
        }

        public static string GetBBLName(string subject)
        {
            var reg = new System.Text.RegularExpressions.Regex(GatewayStrings.BblNamePattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            var matches = reg.Match(subject);
            if (matches.Success)
            {
                return matches.Value;
            }

            return null;
        }

        public static IList<string> GetClientId(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
            {
                return new List<string>();
            }

            IList<string> callerIds = new List<string>();

            var startIdx = 0;

            while (true)
            {
                startIdx = subject.IndexOf('[', startIdx) + 1;
                if (startIdx == 0)
                {
                    break;
                }

                var endIdx = subject.IndexOf(']', startIdx);
                if (endIdx < 0)
                {
                    break;
                }

                var callerId = subject.Substring(startIdx, endIdx - startIdx);
                if (!callerId.StartsWith(GatewayStrings.ClientIdExcludedPrefix)
                    && !string.IsNullOrWhiteSpace(callerId))
                {
                    // we think this string is a number
                    callerIds.Add(callerId);
                }

                startIdx = endIdx; // continue to search
            }

            return callerIds;
        }
    }
}
