// Replaces the cluster's account entities (PELDEBEX.ServerCluster.Module): a mail account with its
// incoming and outgoing servers and its IMAP folders, as the account store keeps them; the Google and
// Microsoft 365 accounts, SMTP server limits and the account store's interfaces.
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Module
{
    public class EmailAccount
    {
        public Guid Id { get; set; }
        public Guid OwnerId { get; set; }
        public string EmailAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string OutgoingUsername { get; set; }
        public string OutgoingPassword { get; set; }
        public SmtpServer OutgoingServer { get; set; }
        public IncomingServer IncomingServer { get; set; }
        public bool SaveToOutgoingFolder { get; set; }
        public IList<EmailFolder> OutgoingFolders { get; set; } = new List<EmailFolder>();
    }

    public class SmtpServer
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public SslStartupMode SslMode { get; set; }
        public bool RequireAuthentication { get; set; }
        public bool UseIncomingAccount { get; set; }
        /// <summary>SASL mechanism to use (e.g. "PLAIN", "LOGIN"); null or empty lets the client choose.</summary>
        public string AuthenticationMethod { get; set; }
        public bool CaptureOutgoingEmail { get; set; }
    }

    public class IncomingServer
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public MailProtocol Protocol { get; set; }
        public SslStartupMode SslMode { get; set; }
    }

    public class EmailFolder
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    public class GoogleAccount
    {
        public Guid Id { get; set; }
        public string EmailAddress { get; set; }
    }

    public class Microsoft365Account
    {
        public Guid Id { get; set; }
        public string EmailAddress { get; set; }
    }

    /// <summary>How many sends may run at once on one SMTP server.</summary>
    public class SmtpConfiguration
    {
        public string ServerName { get; set; }
        public int MaxConcurrence { get; set; }
    }

    public interface IAccountService
    {
        /// <summary>All accounts of a kind: EmailAccount, GoogleAccount or Microsoft365Account.</summary>
        IEnumerable<T> LoadAll<T>(bool flag);
    }

    public interface ISmtpConfigurationDao
    {
        IEnumerable<SmtpConfiguration> LoadAll();
    }

    /// <summary>The FindByEmailAddress lookups return null when no account has the address.</summary>
    public interface IEmailAccountService
    {
        EmailAccount FindByEmailAddress(string emailAddress);
    }

    public interface IGoogleAccountService
    {
        GoogleAccount FindByEmailAddress(string emailAddress);
    }

    public interface IMicrosoft365AccountService
    {
        Microsoft365Account FindByEmailAddress(string emailAddress);
    }
}
