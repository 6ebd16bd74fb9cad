// Replaces the cluster's mail library message (PELDEBEX.Utils.Mail.MailMessage, a MailBee.NET wrapper):
// a parse/edit/save wrapper over one .eml file built on MimeKit. The file is read into memory, so no
// handle is kept; gateway metadata lives in X-PELDEBEX-* headers and survives save and reload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using MimeKit.IO;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Utils.Mail
{
    public interface IMailMessage : IDisposable
    {
        string Filename { get; }
        string Subject { get; set; }
        string BodyHtmlText { get; set; }
        string BodyPlainText { get; set; }
        DateTime Date { get; }
        string MessageId { get; set; }
        string InReplyTo { get; }
        string ThreadId { get; set; }
        long Size { get; }
        Importance Importance { get; }
        string FromAddress { get; }
        string FromName { get; }
        string ToAddressFriendlyString { get; }
        string ToNameFriendlyString { get; }
        IReadOnlyList<string> RecipientAddresses { get; }
        bool HasAttachment { get; }
        IList<IAttachment> Attachments { get; }
        Event Event { get; }
        Guid UserId { get; }
        string FromAccount { get; }
        EmailDirection EmailDirection { get; }
        Guid BulkEmailId { get; set; }
        Guid BulkEmailItemId { get; set; }
        string BulkEntityType { get; }
        Guid BulkEntityId { get; }
        string OutlookEntryId { get; }
        string OutlookStoreId { get; }
        string OutlookFolderId { get; }
        string InfoFloMicrosoft365Id { get; }
        string InfoFloGoogleId { get; }
        void AddTo(string address, string displayName);
        void ClearTo();
        void ClearCc();
        void ClearBcc();
        void RemoveAttachment(string filename);
        string GetHtmlAndRelatedFilesInMemory(string virtualPathPrefix);
        void Save();
        string SaveToDirectory(string directory);
        bool SaveWithoutAttachment(string filename);
    }

    public class MailMessage : IMailMessage
    {
        private static readonly FormatOptions FileFormat = new FormatOptions { NewLineFormat = NewLineFormat.Dos };

        public MailMessage()
        {
            Message = new MimeMessage();
        }

        public MailMessage(string emlPath)
        {
            Filename = emlPath;
            Message = Load(File.ReadAllBytes(emlPath));
        }

        internal MimeMessage Message { get; }

        public string Filename { get; }

        public string Subject
        {
            get => Message.Subject ?? string.Empty;
            set => Message.Subject = value ?? string.Empty;
        }

        public string BodyHtmlText
        {
            get => Message.HtmlBody;
            set => SetBody(value, true);
        }

        public string BodyPlainText
        {
            get => Message.TextBody;
            set => SetBody(value, false);
        }

        /// <summary>UTC; DateTime.MinValue when the message has no Date header.</summary>
        public DateTime Date
        {
            get => Message.Date.UtcDateTime;
            set => Message.Date = new DateTimeOffset(value);
        }

        /// <summary>Without angle brackets; the setter accepts the value with or without them.</summary>
        public string MessageId
        {
            get => Message.MessageId;
            set => Message.MessageId = value;
        }

        public string InReplyTo => Message.InReplyTo;

        public string ThreadId
        {
            get => GetHeader("Thread-Index");
            set => AddHeader("Thread-Index", value, true);
        }

        public long Size
        {
            get
            {
                using (var stream = new MeasuringStream())
                {
                    Message.WriteTo(FileFormat, stream);
                    return stream.Length;
                }
            }
        }

        public Importance Importance
        {
            get
            {
                if (Message.Headers.Contains(HeaderId.Importance))
                    return Message.Importance == MessageImportance.High ? Importance.High : Message.Importance == MessageImportance.Low ? Importance.Low : Importance.Normal;
                if (Message.Headers.Contains(HeaderId.XPriority))
                    return Message.XPriority < XMessagePriority.Normal ? Importance.High : Message.XPriority > XMessagePriority.Normal ? Importance.Low : Importance.Normal;
                return Importance.Normal;
            }
        }

        /// <summary>The From header as written (decoded), null when absent.</summary>
        public string From => Message.Headers[HeaderId.From];

        public string FromAddress => Message.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;

        public string FromName => Message.From.Mailboxes.FirstOrDefault()?.Name ?? string.Empty;

        /// <summary>Bare addresses of the To recipients.</summary>
        public IReadOnlyList<string> To => Message.To.Mailboxes.Select(m => m.Address).ToList();

        public IReadOnlyList<string> RecipientAddresses =>
            Message.To.Mailboxes.Concat(Message.Cc.Mailboxes).Concat(Message.Bcc.Mailboxes).Select(m => m.Address).ToList();

        public string ToAddressFriendlyString => string.Join(", ", To);

        public string ToNameFriendlyString =>
            string.Join(", ", Message.To.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name));

        public string ToFriendlyString => Message.To.ToString();

        public virtual bool HasAttachment => AttachmentParts(Message.Body, null).Any();

        public IList<IAttachment> Attachments =>
            AttachmentParts(Message.Body, null).Select(p => (IAttachment)new MailAttachment(p.Item2)).ToList();

        /// <summary>The first VEVENT of a text/calendar part or .ics attachment, else null.</summary>
        public Event Event
        {
            get
            {
                var part = Message.BodyParts.OfType<MimePart>().FirstOrDefault(p => p.ContentType.IsMimeType("text", "calendar")
                    || (p.FileName ?? string.Empty).EndsWith(".ics", StringComparison.OrdinalIgnoreCase));
                if (part == null) return null;
                return Event.Parse(part is TextPart text ? text.Text : System.Text.Encoding.UTF8.GetString(MailAttachment.Decode(part)));
            }
        }

        public Guid UserId => GetGuid(EmailHeaderType.UserId);

        public string FromAccount => GetHeader(EmailHeaderType.XFrom);

        /// <summary>Direction header (any EmailDirection name), else XOrigin ("O" out, "I" in), else None.</summary>
        public EmailDirection EmailDirection
        {
            get
            {
                if (Enum.TryParse(GetHeader(EmailHeaderType.Direction)?.Trim(), true, out EmailDirection direction)) return direction;
                switch (GetHeader(EmailHeaderType.XOrigin)?.Trim().ToUpperInvariant())
                {
                    case "O": return EmailDirection.Outgoing;
                    case "I": return EmailDirection.Incoming;
                    default: return EmailDirection.None;
                }
            }
        }

        public bool IsDeliveryFailed =>
            string.Equals(GetHeader(EmailHeaderType.EmailNotifyDeliveryFailed)?.Trim(), "True", StringComparison.OrdinalIgnoreCase);

        public Guid BulkEmailId
        {
            get => GetGuid(EmailHeaderType.BulkEmailId);
            set => AddHeader(EmailHeaderType.BulkEmailId, value.ToString("D"), true);
        }

        public Guid BulkEmailItemId
        {
            get => GetGuid(EmailHeaderType.BulkEmailItemId);
            set => AddHeader(EmailHeaderType.BulkEmailItemId, value.ToString("D"), true);
        }

        public string BulkEntityType => GetHeader(EmailHeaderType.BulkEntityType);
        public Guid BulkEntityId => GetGuid(EmailHeaderType.BulkEntityId);
        public string OutlookEntryId => GetHeader(EmailHeaderType.OutlookEntryId);
        public string OutlookStoreId => GetHeader(EmailHeaderType.OutlookStoreId);
        public string OutlookFolderId => GetHeader(EmailHeaderType.OutlookFolderId);
        public string InfoFloMicrosoft365Id => GetHeader(EmailHeaderType.InfoFloMicrosoft365Id);
        public string InfoFloGoogleId => GetHeader(EmailHeaderType.InfoFloGoogleId);

        public string GetHeader(string name) => Message.Headers[name];

        public void AddHeader(string name, string value, bool replace)
        {
            if (replace) Message.Headers.RemoveAll(name);
            Message.Headers.Add(name, value ?? string.Empty);
        }

        public void AddHeader(EmailHeaderType type, string value, bool replace)
        {
            AddHeader(InternalEmailHeaderType.GetHeaderName(type), value, replace);
        }

        public void RemoveHeader(string name) => Message.Headers.RemoveAll(name);

        public void SetFrom(string address, string displayName)
        {
            Message.From.Clear();
            Message.From.Add(new MailboxAddress(displayName ?? string.Empty, address ?? string.Empty));
        }

        /// <summary>With no display name the address may also be a list ("a@x, b@y" or "a@x; b@y").</summary>
        public void AddTo(string address, string displayName)
        {
            if (string.IsNullOrEmpty(displayName) && InternetAddressList.TryParse((address ?? string.Empty).Replace(';', ','), out var list))
                Message.To.AddRange(list);
            else
                Message.To.Add(new MailboxAddress(displayName ?? string.Empty, address ?? string.Empty));
        }

        public void ClearTo() => Message.To.Clear();
        public void ClearCc() => Message.Cc.Clear();
        public void ClearBcc() => Message.Bcc.Clear();

        /// <summary>Reads the file now, so it may be deleted once this returns; an empty path adds nothing.</summary>
        public void AddAttachment(string filePath, string displayName)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            string name = string.IsNullOrEmpty(displayName) ? Path.GetFileName(filePath) : displayName;
            var attachment = new AttachmentCollection().Add(name, File.ReadAllBytes(filePath));
            attachment.ContentDisposition.FileName = name;
            if (Message.Body is Multipart mixed && mixed.ContentType.IsMimeType("multipart", "mixed"))
            {
                mixed.Add(attachment);
            }
            else
            {
                var body = new Multipart("mixed");
                if (Message.Body != null) body.Add(Message.Body);
                body.Add(attachment);
                Message.Body = body;
            }
        }

        public void RemoveAttachment(string filename)
        {
            RemoveAttachments(Message, filename);
        }

        /// <summary>The HTML body (related files are not rewritten); empty when there is none.</summary>
        public string GetHtmlAndRelatedFilesInMemory(string virtualPathPrefix) => Message.HtmlBody ?? string.Empty;

        public void Save() => Save(Filename);

        public void Save(string path)
        {
            Message.WriteTo(FileFormat, path);
        }

        /// <summary>Writes a new uniquely named .eml file (written under a temporary name, then renamed).</summary>
        public string SaveToDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".eml");
            Save(path + ".tmp");
            File.Move(path + ".tmp", path);
            return Path.GetFullPath(path);
        }

        public bool SaveWithoutAttachment(string filename)
        {
            using (var copy = Load(ToBytes()))
            {
                RemoveAttachments(copy, null);
                copy.WriteTo(FileFormat, filename);
            }
            return true;
        }

        public void Dispose()
        {
            Message.Dispose();
        }

        internal byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            {
                Message.WriteTo(FileFormat, stream);
                return stream.ToArray();
            }
        }

        internal static MimeMessage Load(byte[] data)
        {
            using (var stream = new MemoryStream(data, false))
                return MimeMessage.Load(stream);
        }

        private string GetHeader(EmailHeaderType type) => GetHeader(InternalEmailHeaderType.GetHeaderName(type));

        private Guid GetGuid(EmailHeaderType type) => Guid.TryParse(GetHeader(type)?.Trim(), out var id) ? id : Guid.Empty;

        /// <summary>Puts the text into the existing body part, or rebuilds the body around the attachments.</summary>
        private void SetBody(string value, bool html)
        {
            var part = Message.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment && (html ? p.IsHtml : p.IsPlain));
            if (part != null)
            {
                part.Text = value ?? string.Empty;
                part.ContentTransferEncoding = part.GetBestEncoding(EncodingConstraint.SevenBit);
                return;
            }
            if (string.IsNullOrEmpty(value)) return;
            var builder = new BodyBuilder { HtmlBody = html ? value : Message.HtmlBody, TextBody = html ? Message.TextBody : value };
            foreach (var attachment in AttachmentParts(Message.Body, null).Select(p => p.Item2).ToList())
                builder.Attachments.Add(attachment);
            Message.Body = builder.ToMessageBody();
        }

        private static IEnumerable<Tuple<Multipart, MimeEntity>> AttachmentParts(MimeEntity entity, Multipart parent)
        {
            if (entity is Multipart multipart)
                return multipart.ToList().SelectMany(child => AttachmentParts(child, multipart));
            return entity != null && entity.IsAttachment ? new[] { Tuple.Create(parent, entity) } : Enumerable.Empty<Tuple<Multipart, MimeEntity>>();
        }

        /// <summary>Removes the attachments with that file name (all attachments when null).</summary>
        private static void RemoveAttachments(MimeMessage message, string filename)
        {
            foreach (var part in AttachmentParts(message.Body, null).ToList())
            {
                if (filename != null && MailAttachment.GetFilename(part.Item2) != filename) continue;
                if (part.Item1 == null) message.Body = new TextPart("plain") { Text = string.Empty };
                else part.Item1.Remove(part.Item2);
            }
        }
    }
}
