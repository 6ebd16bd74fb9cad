/*
 * Works out whether an outgoing email should be captured, stamps the capture headers onto it, and
 * copies it into the sender's IMAP sent-items folder. Two of the methods look up the sender's
 * capture account by the message's From address through the email DAO. CaptureOutgoingEmail and
 * AddHeader parse the file as a MailMessage, while SendEmailToIMapSentItemsFolder parses it as a
 * GatewayMailMessage. Apart from the injected services, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class CaptureOutgoing : ICaptureOutgoing
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IEmailDao _emailDao;
        private readonly IMailServerUtils _mailServerUtils;
        private readonly IMailMessageUtils _mailMessageUtils;

        public CaptureOutgoing(IEmailDao emailDao, IMailServerUtils mailServerUtils, IMailMessageUtils mailMessageUtils)
        {
            _emailDao = emailDao;
            _mailServerUtils = mailServerUtils;
            _mailMessageUtils = mailMessageUtils;
        }

        /// <summary>
        /// A missing file throws instead of returning false. An empty From address or a sender with
        /// no capture account both give false. Otherwise the result is the CaptureOutgoingEmail
        /// flag of that account's outgoing server.
        /// </summary>
        public bool CaptureOutgoingEmail(string emailFile)
        {
            if (!File.Exists(emailFile))
            {
                throw new ApplicationException("Email file doesn't exist: " + emailFile);
            }

            var email = new MailMessage(emailFile);
            if (string.IsNullOrEmpty(email.FromAddress))
            {
                return false;
            }

            var emailAccount = _emailDao.GetEmailCaptureAccount(email.FromAddress);
            return emailAccount != null && emailAccount.OutgoingServer.CaptureOutgoingEmail;
        }

        /// <summary>
        /// Does not check the file or the From value itself. The message utils write an XFrom
        /// header holding the parsed From address and an XOrigin header with the fixed value "O".
        /// </summary>
        public void AddHeader(string emailFile)
        {
            var email = new MailMessage(emailFile);
            var headerValues = new Dictionary<EmailHeaderType, string>
            {
                { EmailHeaderType.XFrom, email.FromAddress },
                { EmailHeaderType.XOrigin, "O" }
            };
            _mailMessageUtils.AddHeaders(emailFile, headerValues);
        }

        /// <summary>
        /// Acts only when all three hold: the sender has a capture account, its incoming server
        /// speaks IMAP, and SaveToOutgoingFolder is set. It then appends the file to the first
        /// outgoing folder marked IsDefault. With no default folder it only logs a warning and
        /// returns normally.
        /// </summary>
        public void SendEmailToIMapSentItemsFolder(string emailFile)
        {
            var email = new GatewayMailMessage(emailFile);
            var fromAddress = email.FromAddress;
            if (string.IsNullOrEmpty(fromAddress))
            {
                return;
            }

            var enterpriseEmailAccount = _emailDao.GetEmailCaptureAccount(fromAddress);
            if (enterpriseEmailAccount?.IncomingServer != null &&
                enterpriseEmailAccount.IncomingServer.Protocol == MailProtocol.Imap &&
                enterpriseEmailAccount.SaveToOutgoingFolder)
            {
                var imapFolder = enterpriseEmailAccount.OutgoingFolders.FirstOrDefault(e => e.IsDefault);
                if (imapFolder != null)
                {
                    _mailServerUtils.AppendEmailToIMAPFolder(enterpriseEmailAccount, imapFolder, emailFile);
                }
                else
                {
                    Logger.LogWarning("no IMAP folder asigned in the account {email}", enterpriseEmailAccount.EmailAddress);
                }
            }
        }
    }
}
