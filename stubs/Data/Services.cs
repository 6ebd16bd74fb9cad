// Replaces the cluster's stores on the same SQLite file as Access (tables in src/Schema.sql): the
// account store (PELDEBEX.ServerCluster.Account), project service (.Core), bulk mail records
// (.Email.Interface), Outlook header pairs (.Outlook.SyncHeader), Google / Microsoft 365 sync links
// (.Sync.*), App.config settings (.Server.Config) and the database exception (.CustomException).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using MailProtocol = PELDEBEX.Utils.Mail.MailProtocol;
using SslStartupMode = PELDEBEX.Utils.Mail.SslStartupMode;

namespace PELDEBEX.ServerCluster.Account
{
    /// <summary>Mail, Google and Microsoft 365 accounts and SMTP limits (tables EmailAccounts, EmailFolders,
    /// GoogleAccounts, Microsoft365Accounts, SmtpConfigurations). Addresses compare without regard to case.</summary>
    public class AccountService : IAccountService, IEmailAccountService, IGoogleAccountService, IMicrosoft365AccountService, ISmtpConfigurationDao
    {
        /// <summary>The flag of the cluster's call is not used by this store.</summary>
        public IEnumerable<T> LoadAll<T>(bool flag)
        {
            object accounts;
            if (typeof(T) == typeof(EmailAccount))
                accounts = Access.With(a => EmailAccounts(a, null));
            else if (typeof(T) == typeof(GoogleAccount))
                accounts = Access.With(a => Accounts(a, "GoogleAccounts", null, MapGoogle));
            else if (typeof(T) == typeof(Microsoft365Account))
                accounts = Access.With(a => Accounts(a, "Microsoft365Accounts", null, MapMicrosoft365));
            else
                throw new NotSupportedException("No accounts of type " + typeof(T).Name);
            return (IEnumerable<T>)accounts;
        }

        public EmailAccount FindByEmailAddress(string emailAddress)
        {
            return emailAddress == null ? null : Access.With(a => EmailAccounts(a, emailAddress).FirstOrDefault());
        }

        GoogleAccount IGoogleAccountService.FindByEmailAddress(string emailAddress)
        {
            return emailAddress == null ? null : Access.With(a => Accounts(a, "GoogleAccounts", emailAddress, MapGoogle).FirstOrDefault());
        }

        Microsoft365Account IMicrosoft365AccountService.FindByEmailAddress(string emailAddress)
        {
            return emailAddress == null ? null : Access.With(a => Accounts(a, "Microsoft365Accounts", emailAddress, MapMicrosoft365).FirstOrDefault());
        }

        public IEnumerable<SmtpConfiguration> LoadAll()
        {
            return Access.With(a => a.Read("select ServerName, MaxConcurrence from SmtpConfigurations", null,
                r => new SmtpConfiguration { ServerName = r.Get<string>("ServerName"), MaxConcurrence = r.Get<int>("MaxConcurrence") }));
        }

        private static GoogleAccount MapGoogle(Row r) => new GoogleAccount { Id = r.Get<Guid>("Id"), EmailAddress = r.Get<string>("EmailAddress") };

        private static Microsoft365Account MapMicrosoft365(Row r) =>
            new Microsoft365Account { Id = r.Get<Guid>("Id"), EmailAddress = r.Get<string>("EmailAddress") };

        /// <summary>All rows of the table, or those with this address when one is given.</summary>
        private static List<T> Accounts<T>(Access access, string table, string emailAddress, Func<Row, T> map)
        {
            var filter = emailAddress == null ? "" : " where EmailAddress = @EmailAddress collate nocase";
            return access.Read("select * from " + table + filter, new Parameters { { "@EmailAddress", emailAddress?.Trim() } }, map);
        }

        private static List<EmailAccount> EmailAccounts(Access access, string emailAddress)
        {
            var accounts = Accounts(access, "EmailAccounts", emailAddress, r => new EmailAccount
            {
                Id = r.Get<Guid>("Id"),
                OwnerId = r.Get<Guid>("OwnerId"),
                EmailAddress = r.Get<string>("EmailAddress"),
                Username = r.Get<string>("Username"),
                Password = r.Get<string>("Password"),
                OutgoingUsername = r.Get<string>("OutgoingUsername"),
                OutgoingPassword = r.Get<string>("OutgoingPassword"),
                SaveToOutgoingFolder = r.Get<bool>("SaveToOutgoingFolder"),
                OutgoingServer = r.Get<string>("OutgoingServerName") == null ? null : new SmtpServer
                {
                    Name = r.Get<string>("OutgoingServerName"),
                    Port = r.Get<int>("OutgoingPort"),
                    SslMode = r.Get<SslStartupMode>("OutgoingSslMode"),
                    RequireAuthentication = r.Get<bool>("RequireAuthentication"),
                    UseIncomingAccount = r.Get<bool>("UseIncomingAccount"),
                    AuthenticationMethod = r.Get<string>("AuthenticationMethod"),
                    CaptureOutgoingEmail = r.Get<bool>("CaptureOutgoingEmail")
                },
                IncomingServer = r.Get<string>("IncomingServerName") == null ? null : new IncomingServer
                {
                    Name = r.Get<string>("IncomingServerName"),
                    Port = r.Get<int>("IncomingPort"),
                    Protocol = r.Get<MailProtocol>("IncomingProtocol"),
                    SslMode = r.Get<SslStartupMode>("IncomingSslMode")
                }
            });
            foreach (var account in accounts)
            {
                account.OutgoingFolders = access.Read("select Name, IsDefault from EmailFolders where AccountId = @AccountId",
                    new Parameters { { "@AccountId", account.Id } },
                    r => new EmailFolder { Name = r.Get<string>("Name"), IsDefault = r.Get<bool>("IsDefault") });
            }
            return accounts;
        }
    }
}

namespace PELDEBEX.ServerCluster.Core
{
    public interface IProjectService
    {
        /// <summary>The projects of a BBL list; empty when the name is unknown or null.</summary>
        IList<Guid> LoadBBLProjectIds(string bblName);
    }

    /// <summary>BBL projects from table BBLProjects (names compare without regard to case).</summary>
    public class ProjectService : IProjectService
    {
        public IList<Guid> LoadBBLProjectIds(string bblName)
        {
            return Access.With(a => a.Read("select ProjectId from BBLProjects where BBLName = @BBLName collate nocase",
                new Parameters { { "@BBLName", bblName } }, r => r.Get<Guid>("ProjectId")));
        }
    }
}

namespace PELDEBEX.ServerCluster.Email.Interface
{
    /// <summary>Bulk mailings in table BulkEmails.</summary>
    public class BulkEmailOps : IBulkEmailOps
    {
        public Guid Save(BulkEmail bulkEmail)
        {
            bulkEmail.Id = Guid.NewGuid();
            Access.With(a => a.Execute("insert into BulkEmails (Id, Timestamp, Label, EntityType, EntityId, OwnerId) "
                + "values (@Id, @Timestamp, @Label, @EntityType, @EntityId, @OwnerId)",
                new Parameters { { "@Id", bulkEmail.Id }, { "@Timestamp", bulkEmail.Timestamp }, { "@Label", bulkEmail.Label },
                    { "@EntityType", bulkEmail.EntityType }, { "@EntityId", bulkEmail.EntityId }, { "@OwnerId", bulkEmail.OwnerId } }));
            return bulkEmail.Id;
        }
    }

    /// <summary>Sent records in table BulkEmailsSent.</summary>
    public class BulkEmailSentOps : IBulkEmailSentOps
    {
        private const string Columns = "Id, Timestamp, BulkEmailId, ThreadId, EntityType, EntityId, EmailId, IsPending, IsSendOut, IsRead, IsReply";

        public BulkEmailSent Get(Guid id)
        {
            return One("select * from BulkEmailsSent where Id = @Id", new Parameters { { "@Id", id } });
        }

        public BulkEmailSent Get(string threadId)
        {
            return One("select * from BulkEmailsSent where ThreadId = @ThreadId", new Parameters { { "@ThreadId", threadId } });
        }

        /// <summary>The recipient's record; one already sent out wins over pending ones, then the newest.</summary>
        public BulkEmailSent Get(Guid bulkEmailId, EntityType entityType, Guid entityId)
        {
            return One("select * from BulkEmailsSent where BulkEmailId = @BulkEmailId and EntityType = @EntityType and EntityId = @EntityId "
                + "order by IsSendOut desc, Timestamp desc",
                new Parameters { { "@BulkEmailId", bulkEmailId }, { "@EntityType", entityType }, { "@EntityId", entityId } });
        }

        /// <summary>Message ids compare without their angle brackets.</summary>
        public BulkEmailSent GetByMessageId(string messageId)
        {
            return One("select s.* from BulkEmailsSent s join Emails e on e.Id = s.EmailId where trim(e.MessageId, '<> ') = trim(@MessageId, '<> ')",
                new Parameters { { "@MessageId", messageId } });
        }

        public Guid Save(BulkEmailSent bulkEmailSent)
        {
            bulkEmailSent.Id = Guid.NewGuid();
            Write("insert into BulkEmailsSent (" + Columns + ") values (@" + Columns.Replace(", ", ", @") + ")", bulkEmailSent);
            return bulkEmailSent.Id;
        }

        public void Update(BulkEmailSent bulkEmailSent)
        {
            Write("update BulkEmailsSent set Timestamp = @Timestamp, BulkEmailId = @BulkEmailId, ThreadId = @ThreadId, EntityType = @EntityType, "
                + "EntityId = @EntityId, EmailId = @EmailId, IsPending = @IsPending, IsSendOut = @IsSendOut, IsRead = @IsRead, IsReply = @IsReply "
                + "where Id = @Id", bulkEmailSent);
        }

        private static void Write(string sql, BulkEmailSent s)
        {
            Access.With(a => a.Execute(sql, new Parameters
            {
                { "@Id", s.Id }, { "@Timestamp", s.Timestamp }, { "@BulkEmailId", s.BulkEmailId }, { "@ThreadId", s.ThreadId },
                { "@EntityType", s.EntityType }, { "@EntityId", s.EntityId }, { "@EmailId", s.EmailId }, { "@IsPending", s.IsPending },
                { "@IsSendOut", s.IsSendOut }, { "@IsRead", s.IsRead }, { "@IsReply", s.IsReply }
            }));
        }

        private static BulkEmailSent One(string sql, Parameters parameters)
        {
            return Access.With(a => a.Read(sql + " limit 1", parameters, r => new BulkEmailSent
            {
                Id = r.Get<Guid>("Id"),
                Timestamp = r.Get<DateTime>("Timestamp"),
                BulkEmailId = r.Get<Guid>("BulkEmailId"),
                ThreadId = r.Get<string>("ThreadId"),
                EntityType = r.Get<EntityType>("EntityType"),
                EntityId = r.Get<Guid>("EntityId"),
                EmailId = r.Get<Guid>("EmailId"),
                IsPending = r.Get<bool>("IsPending"),
                IsSendOut = r.Get<bool>("IsSendOut"),
                IsRead = r.Get<bool>("IsRead"),
                IsReply = r.Get<bool>("IsReply")
            }).FirstOrDefault());
        }
    }
}

namespace PELDEBEX.ServerCluster.Outlook.SyncHeader
{
    /// <summary>Links a stored email (InfoFloId) to its owner's Outlook entry (ExternalId).</summary>
    public class OutlookEmailHeaderPair
    {
        public Guid OwnerId { get; set; }
        public Guid InfoFloId { get; set; }
        public DateTime InfoFloLastSync { get; set; }
        public string ExternalId { get; set; }
        public string StoreId { get; set; }
        public string FolderId { get; set; }
        public DateTime ExternalLastSync { get; set; }
        public HeaderPairState HeaderPairState { get; set; }
    }

    public enum HeaderPairState
    {
        Synchronized,
        Complete
    }

    public interface IOutlookEmailHeaderPairService
    {
        /// <summary>Stores the pair, replacing the owner's pair for the same email. The two flags of the
        /// cluster's call are accepted and not used by this store.</summary>
        void SaveOrUpdate(OutlookEmailHeaderPair pair, bool flag1 = false, bool flag2 = false);
    }

    /// <summary>Header pairs in table OutlookEmailHeaderPairs.</summary>
    public class OutlookEmailHeaderPairService : IOutlookEmailHeaderPairService
    {
        public void SaveOrUpdate(OutlookEmailHeaderPair pair, bool flag1 = false, bool flag2 = false)
        {
            var parameters = new Parameters
            {
                { "@OwnerId", pair.OwnerId }, { "@InfoFloId", pair.InfoFloId }, { "@InfoFloLastSync", pair.InfoFloLastSync },
                { "@ExternalId", pair.ExternalId }, { "@StoreId", pair.StoreId }, { "@FolderId", pair.FolderId },
                { "@ExternalLastSync", pair.ExternalLastSync }, { "@HeaderPairState", pair.HeaderPairState }
            };
            Access.With(a =>
            {
                if (a.Execute("update OutlookEmailHeaderPairs set InfoFloLastSync = @InfoFloLastSync, ExternalId = @ExternalId, StoreId = @StoreId, "
                        + "FolderId = @FolderId, ExternalLastSync = @ExternalLastSync, HeaderPairState = @HeaderPairState "
                        + "where OwnerId = @OwnerId and InfoFloId = @InfoFloId", parameters) == 0)
                {
                    a.Execute("insert into OutlookEmailHeaderPairs (OwnerId, InfoFloId, InfoFloLastSync, ExternalId, StoreId, FolderId, ExternalLastSync, "
                        + "HeaderPairState) values (@OwnerId, @InfoFloId, @InfoFloLastSync, @ExternalId, @StoreId, @FolderId, @ExternalLastSync, "
                        + "@HeaderPairState)", parameters);
                }
            });
        }
    }
}

namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>Links of stored emails to messages of a sync provider, in table SyncEmailLinks.</summary>
    internal static class EmailSyncLinks
    {
        /// <summary>Stores the link, replacing an earlier one for the same provider, account and message.</summary>
        internal static void Link(string provider, string account, string externalId, Guid emailId, DateTime lastSync)
        {
            var parameters = new Parameters
            {
                { "@Provider", provider }, { "@Account", account }, { "@ExternalId", externalId }, { "@EmailId", emailId }, { "@LastSync", lastSync }
            };
            Access.With(a =>
            {
                if (a.Execute("update SyncEmailLinks set EmailId = @EmailId, LastSync = @LastSync "
                        + "where Provider = @Provider and Account = @Account and ExternalId = @ExternalId", parameters) == 0)
                {
                    a.Execute("insert into SyncEmailLinks (Provider, Account, ExternalId, EmailId, LastSync) "
                        + "values (@Provider, @Account, @ExternalId, @EmailId, @LastSync)", parameters);
                }
            });
        }
    }
}

namespace PELDEBEX.ServerCluster.Sync.Microsoft365
{
    public interface IMicrosoft365EmailSyncEntityStateService
    {
        void LinkedToMicrosoft365Email(string fromAccount, string externalId, Guid emailId, DateTime lastSync);
    }

    public class Microsoft365EmailSyncEntityStateService : IMicrosoft365EmailSyncEntityStateService
    {
        public void LinkedToMicrosoft365Email(string fromAccount, string externalId, Guid emailId, DateTime lastSync)
        {
            EmailSyncLinks.Link("Microsoft365", fromAccount, externalId, emailId, lastSync);
        }
    }
}

namespace PELDEBEX.ServerCluster.Sync.Google
{
    public interface IGoogleEmailSyncEntityStateService
    {
        void LinkedToGoogleEmail(string fromAccount, string externalId, Guid emailId, DateTime lastSync);
    }

    public class GoogleEmailSyncEntityStateService : IGoogleEmailSyncEntityStateService
    {
        public void LinkedToGoogleEmail(string fromAccount, string externalId, Guid emailId, DateTime lastSync)
        {
            EmailSyncLinks.Link("Google", fromAccount, externalId, emailId, lastSync);
        }
    }
}

namespace PELDEBEX.ServerCluster.Server.Config
{
    public interface ILocalAppSettingsDao
    {
        bool ProcessBBLEmail { get; }
        bool SkipProcessInternalEmail { get; }
        string InternalEmailDomain { get; }
    }

    /// <summary>Reads the App.config keys ProcessBBLEmail, SkipProcessInternalEmail ("true"/"false") and
    /// InternalEmailDomain from the settings given (ConfigurationManager.AppSettings or a copy).</summary>
    public class LocalAppSettingsDao : ILocalAppSettingsDao
    {
        private readonly NameValueCollection _settings;

        public LocalAppSettingsDao(NameValueCollection settings)
        {
            _settings = settings;
        }

        public bool ProcessBBLEmail => bool.TryParse(_settings["ProcessBBLEmail"], out var value) && value;
        public bool SkipProcessInternalEmail => bool.TryParse(_settings["SkipProcessInternalEmail"], out var value) && value;
        public string InternalEmailDomain => _settings["InternalEmailDomain"];
    }
}

namespace PELDEBEX.ServerCluster.CustomException
{
    public class DatabaseException : Exception
    {
    }
}
