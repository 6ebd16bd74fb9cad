/*
 * Assigns a type to a gateway message and, for some types, adds relations to projects or contacts.
 * Classification starts at NormalMail and runs as ordered checks. A sent message with no sender,
 * internal-only traffic, and mail from the bulk account to the bulk address end early as SkipMail,
 * and mail to the bulk address ends as BulkMail. Messages that pass these checks may gain the
 * ExchangeGroupMail flag when their message id is already stored, and may then be retyped as
 * ProjectMail or BBL with that flag kept. Client ids in the subject finally add contact relations
 * whatever the type, and the same message object is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Processor - Classify Email as NomalMail or BulkMail .
    /// </summary>
    public class EmailClassifyProcessor : IEmailProcessor
    {
        private readonly IEmailDao myEmailDao;
        /// <summary>
        /// Supplies the flags and the internal domain that switch on internal skipping, BBL
        /// handling and client id handling.
        /// </summary>
        private readonly ILocalAppSettingsDao myLocalAppSettingsDao;
        private readonly IProjectService myProjectService;

        public EmailClassifyProcessor(IEmailDao emailDao, ILocalAppSettingsDao localAppSettingsDao, IProjectService projectService)
        {
            this.myEmailDao = emailDao;
            this.myLocalAppSettingsDao = localAppSettingsDao;
            this.myProjectService = projectService;
        }

        /// <summary>
        /// (Interface) Classify Email
        /// </summary>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // 1. NormalMail
            gatewayMailMessage.Type = EmailType.NormalMail;

            // 2. Prepare some variables
            IReadOnlyList<string> recipients = gatewayMailMessage.RecipientAddresses;
            string fromAdd = gatewayMailMessage.FromAddress;

            // [AB#23466]: Case 12: Email from Sent folder without From Address: Skip Email
            if (HasNoFromAddressFromSendDirection(gatewayMailMessage.FromAddress, gatewayMailMessage.EmailDirection))
            {
                // A sent message with an empty sender is not classified further, so it stops here
                // as SkipMail with no relations added.
                gatewayMailMessage.Type = EmailType.SkipMail;
                return gatewayMailMessage;
            }
            // 3. From External to Internal or Internal to Internal: Skip processing
            else if (IsSentInternalEmailAddress(fromAdd, recipients))
            {
                // The same early exit, taken only when internal skipping is enabled and a domain
                // is set; see IsSentInternalEmailAddress.
                gatewayMailMessage.Type = EmailType.SkipMail;
                return gatewayMailMessage;
            }
            // 4. From User to User to SafetyEmail: #Skip Email
            else if (IsSentByUserToUserAndFindSafetyEmail(recipients, gatewayMailMessage.FromAccount))
            {
                // With a non-empty from account, this check and IsSentByAdmin test the same
                // condition, so such a message stops here as SkipMail. BulkMail below is reached
                // only when the from account is empty and some recipient equals the bulk address.
                gatewayMailMessage.Type = EmailType.SkipMail;
                return gatewayMailMessage;
            }
            // 5. From Admin
            else if (IsSentByAdmin(recipients, gatewayMailMessage.FromAccount))
            {
                gatewayMailMessage.Type = EmailType.BulkMail;
                return gatewayMailMessage;
            }
            // 6. Process Exchange Group Email
            using (new MeasureExecutionTime("ProcessExchangeGroupEmail"))
            {
                // Case 3: normal Email label with ExchangeGroupEmail
                if (myEmailDao.IsDuplicatedEmail(gatewayMailMessage.MessageId))
                {
                    // EmailType is combined as flags: the group flag is OR-ed onto NormalMail,
                    // giving NormalMail | ExchangeGroupMail when the message id is already stored.
                    gatewayMailMessage.Type |= EmailType.ExchangeGroupMail;
                }
            }

            // 7. Process ProjectEmail
            using (new MeasureExecutionTime("ProcessProjectEmail"))
            {
                if (myEmailDao.IsProjectEmail(gatewayMailMessage.Subject))
                {
                    // Project classification replaces the type rather than adding to it, so
                    // NormalMail is dropped while ExchangeGroupMail is kept: a stored message with
                    // a project subject becomes ProjectMail | ExchangeGroupMail.
                    if ((gatewayMailMessage.Type & EmailType.ExchangeGroupMail) != 0)
                    {
                        // Case 6: ProjectEmail label with ExchangeGroupEmail
                        gatewayMailMessage.Type = EmailType.ProjectMail | EmailType.ExchangeGroupMail;
                    }
                    else
                    {
                        gatewayMailMessage.Type = EmailType.ProjectMail;
                    }
                }
            }

            // 8. Process BBLEmail
            if (!((gatewayMailMessage.Type & EmailType.ProjectMail) > 0))
            {
                // BBL handling is skipped for project mail and when the setting is off; the type
                // then stays as it was.
                if (this.myLocalAppSettingsDao.ProcessBBLEmail)
                {
                    string bblName = EmailGatewayUtils.GetBBLName(gatewayMailMessage.Subject);

                    // The BBL name is taken from the subject and mapped to project ids; a null or
                    // empty list leaves both type and relations untouched.
                    IList<Guid> projectIds = this.myProjectService.LoadBBLProjectIds(bblName);

                    if (projectIds != null && projectIds.Count > 0)
                    {
                        foreach (Guid projectId in projectIds)
                        {
                            RelationShip relationShip = new RelationShip
                            {
                                ContactType = EntityType.Project,
                                ContactId = projectId,
                                ItemDirection = ItemDirection.LeftToRight,
                                UserId = gatewayMailMessage.UserId,
                            };

                            gatewayMailMessage.Relations.Add(relationShip);
                        }

                        // Once at least one project matched, the type becomes BBL, again keeping
                        // only the group flag; each project relation is LeftToRight whatever the
                        // email direction.
                        if ((gatewayMailMessage.Type & EmailType.ExchangeGroupMail) != 0)
                        {
                            gatewayMailMessage.Type = EmailType.ExchangeGroupMail | EmailType.BBL;
                        }
                        else
                        {
                            gatewayMailMessage.Type = EmailType.BBL;
                        }
                    }
                }
            }

            // 9. Process ClientId
            if (this.myLocalAppSettingsDao.ProcessBBLEmail)
            {
                // Client ids fall under the same setting as BBL but apply to every type that
                // reached this point, including ProjectMail and BBL; the contact relations are
                // added alongside any project relations.
                IList<string> clientId = EmailGatewayUtils.GetClientId(gatewayMailMessage.Subject);
                foreach (var client in clientId)
                {
                    foreach (Guid contactId in this.myEmailDao.GetContactIdByClientId(client))
                    {
                        // Empty contact ids returned for a client id are dropped; the relation
                        // direction is RightToLeft for outgoing-only mail and LeftToRight
                        // otherwise.
                        if (contactId != Guid.Empty)
                        {
                            RelationShip relationShip = new RelationShip
                            {
                                ContactType = EntityType.Contact,
                                ContactId = contactId,
                                ItemDirection = gatewayMailMessage.EmailDirection == EmailDirection.OutgoingOnly ? ItemDirection.RightToLeft : ItemDirection.LeftToRight,
                                UserId = gatewayMailMessage.UserId,
                            };

                            gatewayMailMessage.Relations.Add(relationShip);
                        }
                    }
                }
            }

            return gatewayMailMessage;
        }

        #region SPECIAL TREATMENT WITH WRONG EMAIL

        /// <summary>
        /// True only for OutgoingOnly mail whose sender is null or empty; incoming mail without a
        /// sender goes on to the next check.
        /// </summary>
        private static bool HasNoFromAddressFromSendDirection(string fromAddress, EmailDirection emailDirection)
        {
            return emailDirection == EmailDirection.OutgoingOnly && string.IsNullOrEmpty(fromAddress);
        }


        private bool IsSentInternalEmailAddress(string fromAddress, IReadOnlyList<string> recipientAddresses)
        {
            if (this.myLocalAppSettingsDao.SkipProcessInternalEmail)
            {
                string internalDomain = this.myLocalAppSettingsDao.InternalEmailDomain;
                if (!string.IsNullOrWhiteSpace(internalDomain))
                {
                    // Normalizes the domain to a single leading '@': a setting of "x" or "@x" both
                    // become "@x", so a match needs the '@' right before the domain.
                    internalDomain = '@' + internalDomain.TrimStart('@');

                    // This is a case-insensitive substring test in which the sender and every
                    // recipient must contain the domain. With an empty recipient list, All is
                    // true, so an internal sender alone is enough.
                    return fromAddress.IndexOf(internalDomain, StringComparison.OrdinalIgnoreCase) > -1 && recipientAddresses.All(e => e.IndexOf(internalDomain, StringComparison.OrdinalIgnoreCase) > -1);
                }

            }

            // Also reached when the setting is off or the domain is blank or whitespace.
            return false;
        }


        private bool IsSentByAdmin(IEnumerable<string> recipients, string fromAccount)
        {
            // A recipient counts only when it equals the bulk address as a whole string, ignoring
            // case.
            var hasRecipent = recipients.Any(e => string.Compare(e, EmailGatewayConstants.BulkEmailAddress, StringComparison.OrdinalIgnoreCase) == 0);
            if (!string.IsNullOrEmpty(fromAccount))
            {
                // With a from account present, that account must also be the bulk address; with
                // none, the recipient match alone decides.
                return hasRecipent && string.Compare(fromAccount, EmailGatewayConstants.BulkEmailAddress, StringComparison.OrdinalIgnoreCase) == 0;
            }
            return hasRecipent;
        }


        private bool IsSentByUserToUserAndFindSafetyEmail(IEnumerable<string> recipients, string fromAccount)
        {
            // Unlike IsSentByAdmin, an empty from account gives false here whatever the recipients
            // are.
            if (!string.IsNullOrEmpty(fromAccount))
            {
                var hasRecipent = recipients.Any(e => string.Compare(e, EmailGatewayConstants.BulkEmailAddress, StringComparison.OrdinalIgnoreCase) == 0);

                return hasRecipent && string.Compare(fromAccount, EmailGatewayConstants.BulkEmailAddress, StringComparison.OrdinalIgnoreCase) == 0;
            }


            return false;
        }

        #endregion

    }
}
