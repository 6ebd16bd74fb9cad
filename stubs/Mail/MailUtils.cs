// Replaces the cluster's mail library utilities (PELDEBEX.Utils.Mail): header edits on .eml files and
// Thread-Index ids (MimeKit), the SMTP client MailBeeSmtp (MailKit SmtpClient) and the IMAP append
// (MailKit ImapClient, in PELDEBEX.Utils.Mail.DotNetMail).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using PELDEBEX.ServerCluster.Module;

namespace PELDEBEX.Utils.Mail
{
    public interface IMailMessageUtils
    {
        string GetHeader(string emailFile, string headerName);
        void AddHeader(string emailFile, EmailHeaderType type, string value);
        void AddHeaders(string emailFile, IDictionary<EmailHeaderType, string> headers);
        string GetFromEmailAddress(string emailFile);
        string CreateThreadId(object unused);
        string GetBaseThreadId(string threadId);
    }

    public interface IMailServerUtils
    {
        void AppendEmailToIMAPFolder(EmailAccount account, EmailFolder folder, string emailFile);
    }

    public class MailMessageUtils : IMailMessageUtils
    {
        private const int BaseThreadIdLength = 22;

        /// <summary>Decoded value of the header, null when absent.</summary>
        public string GetHeader(string emailFile, string headerName)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(emailFile), false))
                return HeaderList.Load(stream)[headerName];
        }

        public void AddHeader(string emailFile, EmailHeaderType type, string value)
        {
            AddHeaders(emailFile, new Dictionary<EmailHeaderType, string> { { type, value } });
        }

        /// <summary>Sets each header in the file, replacing existing ones, and writes the file back.</summary>
        public void AddHeaders(string emailFile, IDictionary<EmailHeaderType, string> headers)
        {
            using (var message = new MailMessage(emailFile))
            {
                foreach (var header in headers)
                    message.AddHeader(header.Key, header.Value, true);
                message.Save();
            }
        }

        /// <summary>Bare address of the first From mailbox; null when missing or the file is unreadable.</summary>
        public string GetFromEmailAddress(string emailFile)
        {
            try
            {
                using (var message = new MailMessage(emailFile))
                    return message.FromAddress;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>New Thread-Index value: the 6 high bytes of the current FILETIME and a new Guid, base64.</summary>
        public string CreateThreadId(object unused)
        {
            long fileTime = DateTime.UtcNow.ToFileTimeUtc();
            var bytes = new byte[BaseThreadIdLength];
            for (int i = 0; i < 6; i++)
                bytes[i] = (byte)(fileTime >> (56 - 8 * i));
            Guid.NewGuid().ToByteArray().CopyTo(bytes, 6);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>Base64 of the first 22 bytes (the thread's first message) of a reply's longer Thread-Index; null for a
        /// thread's first message or when not a thread index.</summary>
        public string GetBaseThreadId(string threadId)
        {
            if (string.IsNullOrEmpty(threadId)) return null;
            try
            {
                var bytes = Convert.FromBase64String(threadId.Trim());
                return bytes.Length <= BaseThreadIdLength ? null : Convert.ToBase64String(bytes, 0, BaseThreadIdLength);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        internal static SecureSocketOptions ToSocketOptions(SslStartupMode mode) =>
            mode == SslStartupMode.UseImplicitSsl ? SecureSocketOptions.SslOnConnect
            : mode == SslStartupMode.UseStartTls ? SecureSocketOptions.StartTls
            : SecureSocketOptions.None;
    }

    /// <summary>
    /// SMTP client. Without a host it uses App.config SmtpHost / SmtpPort; it authenticates only when a
    /// username is set (AuthMethods: SASL mechanism to use, null = any). Send throws on failure.
    /// </summary>
    public sealed class MailBeeSmtp : IDisposable
    {
        private readonly SmtpClient client = new SmtpClient();

        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpSSL { get; set; }
        public bool SmtpTSL { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public string AuthMethods { get; set; }

        /// <summary>Sends the message as is: envelope sender from From, recipients To + Cc + Bcc.</summary>
        public void Send(MailMessage message)
        {
            string host = SmtpHost;
            int port = SmtpPort;
            if (string.IsNullOrEmpty(host))
            {
                host = ConfigurationManager.AppSettings["SmtpHost"];
                int.TryParse(ConfigurationManager.AppSettings["SmtpPort"], out port);
            }
            client.Connect(host, port, SmtpSSL ? SecureSocketOptions.SslOnConnect : SmtpTSL ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
            try
            {
                if (!string.IsNullOrEmpty(SmtpUsername))
                {
                    if (!string.IsNullOrEmpty(AuthMethods))
                        client.AuthenticationMechanisms.RemoveWhere(m => !string.Equals(m, AuthMethods.Trim(), StringComparison.OrdinalIgnoreCase));
                    client.Authenticate(SmtpUsername, SmtpPassword ?? string.Empty);
                }
                client.Send(message.Message);
            }
            finally
            {
                client.Disconnect(true);
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}

namespace PELDEBEX.Utils.Mail.DotNetMail
{
    /// <summary>Appends a mail file to a folder of the account's IMAP server, marked as read.</summary>
    public class MailServerUtils : IMailServerUtils
    {
        public void AppendEmailToIMAPFolder(EmailAccount account, EmailFolder folder, string emailFile)
        {
            var server = account.IncomingServer;
            using (var message = MailMessage.Load(File.ReadAllBytes(emailFile)))
            using (var client = new ImapClient())
            {
                client.Connect(server.Name, server.Port, MailMessageUtils.ToSocketOptions(server.SslMode));
                client.Authenticate(account.Username, account.Password ?? string.Empty);
                client.GetFolder(folder.Name).Append(message, MessageFlags.Seen);
                client.Disconnect(true);
            }
        }
    }
}
