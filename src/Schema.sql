-- Schema of the gateway's SQLite store, which stands in for the cluster database. Access.Initialize
-- runs this script at every start, so every statement may run again on an existing file.
-- Values: Guids as TEXT in lower-case "D" format (e.g. 'a5c1...-...'), booleans as INTEGER 0/1,
-- dates as ISO-8601 TEXT, enum values by member name (TEXT, e.g. EntityType 'User', 'Contact').
PRAGMA journal_mode = WAL;

-- Users. ContactId: the user's own contact, the id by which relations refer to the user.
CREATE TABLE IF NOT EXISTS Users (Id TEXT PRIMARY KEY, ContactId TEXT, Name TEXT);
-- Client ids registered to users ([id] in subjects of BBL mail).
CREATE TABLE IF NOT EXISTS UserClients (UserId TEXT, ClientId TEXT);
-- Contacts: OwnerId is the user whose contact list holds the contact; IsShared 1 = known to every user.
CREATE TABLE IF NOT EXISTS Contacts (Id TEXT PRIMARY KEY, OwnerId TEXT, Name TEXT, IsShared INTEGER DEFAULT 0);
-- Email addresses of users and contacts (EntityId = Users.Id or Contacts.Id); IsDefault 1 = default one.
CREATE TABLE IF NOT EXISTS EmailAddresses (EntityId TEXT, Email TEXT, IsDefault INTEGER DEFAULT 0);
-- Projects (tickets), found by the ticket id in mail subjects, e.g. TicketId 'VFCP-123' for "[VFCP-123]".
CREATE TABLE IF NOT EXISTS Projects (Id TEXT PRIMARY KEY, TicketId TEXT, Name TEXT);
-- Projects of each BBL (BBL name as found in mail subjects).
CREATE TABLE IF NOT EXISTS BBLProjects (BBLName TEXT, ProjectId TEXT);
-- Relations between entities, e.g. project members: LeftType 'Project', LeftId, RightType 'Contact', RightId, RelationType 'Member'.
CREATE TABLE IF NOT EXISTS EntityRelations (LeftType TEXT, LeftId TEXT, RightType TEXT, RightId TEXT, RelationType TEXT);

-- Stored emails (the files are in the file depot under BinaryFileId and PreviewFileId).
CREATE TABLE IF NOT EXISTS Emails (Id TEXT PRIMARY KEY, OwnerId TEXT, MessageId TEXT, Subject TEXT, FromAddress TEXT, FromName TEXT,
    ToAddress TEXT, ToName TEXT, SentOn TEXT, Size INTEGER, Importance TEXT, HasAttachment INTEGER, BinaryFileId TEXT,
    PreviewFileId TEXT, CalendarUID TEXT, Timestamp TEXT);
-- Attachments of stored emails.
CREATE TABLE IF NOT EXISTS EmailAttachments (EmailId TEXT, Name TEXT, Size INTEGER, BinaryFileId TEXT);
-- Relations of an email or calendar (RightType, RightId) to a contact, user, project or folder (LeftType, LeftId).
CREATE TABLE IF NOT EXISTS ItemRelations (LeftType TEXT, LeftId TEXT, RightType TEXT, RightId TEXT, Direction TEXT, IsRemoved INTEGER);
-- Timeline entries: a new item for one user, with its direction.
CREATE TABLE IF NOT EXISTS ItemsNew (ItemId TEXT, ItemType TEXT, UserId TEXT, Direction TEXT, IsKnown INTEGER, IsRead INTEGER);
-- The users linked to each email (from the timeline entries).
CREATE VIEW IF NOT EXISTS EmailsUsers AS SELECT DISTINCT ItemId AS EmailId, UserId FROM ItemsNew WHERE ItemType = 'Email';

-- Calendars (meetings, by iCalendar UID), their participants, and the users subscribed to an owner's calendar.
CREATE TABLE IF NOT EXISTS Calendars (Id TEXT PRIMARY KEY, OwnerId TEXT, CreatedBy TEXT, Organizer TEXT, UID TEXT, MeetingStatus TEXT);
CREATE TABLE IF NOT EXISTS CalendarParticipants (CalendarId TEXT, Email TEXT, Status TEXT);
CREATE TABLE IF NOT EXISTS CalendarSubscribers (OwnerId TEXT, UserId TEXT);

-- Mail accounts with their outgoing (SMTP) and incoming server; OwnerId is the user the account belongs to.
-- A NULL OutgoingServerName / IncomingServerName means no such server. The *SslMode and IncomingProtocol columns hold
-- member names of PELDEBEX.Utils.Mail.SslStartupMode / MailProtocol.
CREATE TABLE IF NOT EXISTS EmailAccounts (Id TEXT PRIMARY KEY, OwnerId TEXT, EmailAddress TEXT, Username TEXT, Password TEXT,
    OutgoingUsername TEXT, OutgoingPassword TEXT, SaveToOutgoingFolder INTEGER DEFAULT 0,
    OutgoingServerName TEXT, OutgoingPort INTEGER, OutgoingSslMode TEXT, RequireAuthentication INTEGER DEFAULT 0,
    UseIncomingAccount INTEGER DEFAULT 0, AuthenticationMethod TEXT, CaptureOutgoingEmail INTEGER DEFAULT 0,
    IncomingServerName TEXT, IncomingPort INTEGER, IncomingProtocol TEXT, IncomingSslMode TEXT);
-- IMAP folders of an account (sent mail is appended to the default one).
CREATE TABLE IF NOT EXISTS EmailFolders (AccountId TEXT, Name TEXT, IsDefault INTEGER DEFAULT 0);
-- How many sends may run at once on each SMTP server (by server name).
CREATE TABLE IF NOT EXISTS SmtpConfigurations (ServerName TEXT, MaxConcurrence INTEGER);
-- Google and Microsoft 365 accounts: mail from these addresses is sent through them.
CREATE TABLE IF NOT EXISTS GoogleAccounts (Id TEXT PRIMARY KEY, EmailAddress TEXT);
CREATE TABLE IF NOT EXISTS Microsoft365Accounts (Id TEXT PRIMARY KEY, EmailAddress TEXT);

-- Bulk mailings, and one sent record per recipient (EmailId: the stored copy of the sent mail).
CREATE TABLE IF NOT EXISTS BulkEmails (Id TEXT PRIMARY KEY, Timestamp TEXT, Label TEXT, EntityType TEXT, EntityId TEXT, OwnerId TEXT);
CREATE TABLE IF NOT EXISTS BulkEmailsSent (Id TEXT PRIMARY KEY, Timestamp TEXT, BulkEmailId TEXT, ThreadId TEXT, EntityType TEXT,
    EntityId TEXT, EmailId TEXT, IsPending INTEGER, IsSendOut INTEGER, IsRead INTEGER, IsReply INTEGER);
-- Links of stored emails (InfoFloId) to their owners' Outlook entries.
CREATE TABLE IF NOT EXISTS OutlookEmailHeaderPairs (OwnerId TEXT, InfoFloId TEXT, InfoFloLastSync TEXT, ExternalId TEXT, StoreId TEXT,
    FolderId TEXT, ExternalLastSync TEXT, HeaderPairState TEXT);
-- Links of stored emails to Google / Microsoft 365 messages (Provider 'Google' or 'Microsoft365').
CREATE TABLE IF NOT EXISTS SyncEmailLinks (Provider TEXT, Account TEXT, ExternalId TEXT, EmailId TEXT, LastSync TEXT);
