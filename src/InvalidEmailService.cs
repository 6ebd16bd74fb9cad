/*
 * Lists and handles emails set aside in the mailbox's Invalid, Exception and Unknown folders.
 * LoadAll reads each .eml file in those folders into an InvalidEmail summary, and Delete removes
 * one file by path. ReProcess rewrites a file's headers and then moves it into the Incoming
 * folder. Folder locations come from the injected IMailBox, and header reads and writes go through
 * IMailMessageUtils.
 */
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class InvalidEmailService : IInvalidEmailService
    {
        private static readonly ILogger _logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
        private readonly IMailBox _mailBox;
        private readonly IMailMessageUtils _mailUtils;

        public InvalidEmailService(IMailBox mailBox, IMailMessageUtils mailMessageUtils)
        {
            _mailBox = mailBox;
            _mailUtils = mailMessageUtils;
        }

        /// <summary>
        /// Files are returned folder by folder in the order Invalid, Exception, Unknown, and every
        /// .eml file yields one entry, even if it cannot be parsed.
        /// </summary>
        public IList<InvalidEmail> LoadAll()
        {
            var folders = new List<string>();
            folders.Add(_mailBox.Invalid);
            folders.Add(_mailBox.Exception);
            folders.Add(_mailBox.Unknown);

            var emails = new List<InvalidEmail>();
            foreach (var folder in folders)
            {
                foreach (var fullPath in Directory.GetFiles(folder, "*.eml"))
                {
                    string subject = null;
                    string from = null;
                    string to = null;
                    // These defaults stay in the entry when parsing fails, so an unreadable file
                    // is listed with null subject, sender and recipients and a DateTime.MinValue
                    // date.
                    var date = DateTime.MinValue;

                    try
                    {
                        var emailMessage = new MailMessage(fullPath);

                        subject = emailMessage.Subject;
                        if (string.IsNullOrEmpty(emailMessage.FromName))
                        {
                            from = emailMessage.FromAddress;
                        }
                        else
                        {
                            // For a name N and an address A the sender reads "N (A)"; with no
                            // name, only the address is shown.
                            from = emailMessage.FromName + " (" + emailMessage.FromAddress + ")";
                        }

                        to = emailMessage.ToAddressFriendlyString;

                        date = emailMessage.Date.ToLocalTime();
                    }
                    catch (Exception ex)
                    {
                        // The error is caught for each file, so one bad file does not stop the
                        // rest of the listing.
                        _logger.LogError(ex, "Error loading email");
                    }

                    var invalidEmail = new InvalidEmail(fullPath, subject, from, to, date);
                    emails.Add(invalidEmail);
                }
            }
            
            return emails;
        }

        public void Delete(string fullPath)
        {
            Disk.SafeDelete(fullPath);            
        }

        /// <summary>
        /// Any failure is logged with its cause, and the caller gets a new ApplicationException
        /// that has a fixed message and no inner exception.
        /// </summary>
        public void ReProcess(string fullPath)
        {
            try
            {
                // The PELDEBEX* headers take precedence; a standard header is used only when its
                // PELDEBEX counterpart is missing or empty.
                var messageId = _mailUtils.GetHeader(fullPath, "PELDEBEXMessageID");
                var from = _mailUtils.GetHeader(fullPath, "PELDEBEXFrom");
                var to = _mailUtils.GetHeader(fullPath, "PELDEBEXTo");
                var cc = _mailUtils.GetHeader(fullPath, "PELDEBEXCc");
                if (string.IsNullOrEmpty(messageId))
                {
                    messageId = _mailUtils.GetHeader(fullPath, "Message-ID");
                }
                if (string.IsNullOrEmpty(from))
                {
                    from = _mailUtils.GetHeader(fullPath, "From");
                }
                if (string.IsNullOrEmpty(to))
                {
                    to = _mailUtils.GetHeader(fullPath, "To");
                }
                if (string.IsNullOrEmpty(cc))
                {
                    cc = _mailUtils.GetHeader(fullPath, "Cc");
				}

                var headers = new Dictionary<EmailHeaderType, string>();

                // Values that are only whitespace are left out here. Because the fallbacks above
                // test IsNullOrEmpty, a whitespace-only PELDEBEX header also stops the standard
                // header from being read, so that field gets no entry at all.
                if (!string.IsNullOrWhiteSpace(messageId)) headers.Add(EmailHeaderType.MessageId, messageId);
                if (!string.IsNullOrWhiteSpace(from)) headers.Add(EmailHeaderType.From, from);
                if (!string.IsNullOrWhiteSpace(to)) headers.Add(EmailHeaderType.To, to);
                if (!string.IsNullOrWhiteSpace(cc)) headers.Add(EmailHeaderType.Cc, cc);

                // The collected values are passed to AddHeaders before the file is reopened below,
                // so they are handled before the PELDEBEX headers are stripped.
                _mailUtils.AddHeaders(fullPath, headers);

                // The PELDEBEX* headers are removed after their values are copied, so a later
                // failure does not find stale copies.
                using (var mailMessage = new MailMessage(fullPath))
                {
                    mailMessage.RemoveHeader("PELDEBEXMessageID");
                    mailMessage.RemoveHeader("PELDEBEXFrom");
                    mailMessage.RemoveHeader("PELDEBEXTo");
                    mailMessage.RemoveHeader("PELDEBEXCc");
                    mailMessage.Save();
                }

                // The file keeps its own name in Incoming. If the source no longer exists, the
                // move is skipped without error. File.Move throws if Incoming already holds a file
                // of that name, and that ends in the catch below.
                var destFullPath = Path.Combine(_mailBox.Incoming, Path.GetFileName(fullPath));
                if (File.Exists(fullPath)) File.Move(fullPath, destFullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error trying to re-process invalid email");
                throw new ApplicationException("Error trying to re-process invalid email");
            }

        }
    }
}
