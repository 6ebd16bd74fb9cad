using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common.Properties;
using PELDEBEX.Utils.Mail.Interface;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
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
