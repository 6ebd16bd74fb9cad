// Replaces the cluster's mail library value types (PELDEBEX.Utils.Mail): attachments, the calendar event
// read from a text/calendar part, header names and mail enums; also EmailDirection (PELDEBEX.Utils.Common)
// and the address finder RegEx (PELDEBEX.Utils.Mail.Interface).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MimeKit;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Aliases share one value. Enum.ToString binary-searches the names sorted by value, so this order
    /// makes In and Out the names it gives ("In" / "Out", as written into the Direction header).
    /// </summary>
    public enum EmailDirection
    {
        None = 0,
        Incoming = 1,
        InBound = 1,
        IncomingOnly = 1,
        In = 1,
        Outgoing = 2,
        Out = 2,
        OutBound = 2,
        OutgoingOnly = 2
    }
}

namespace PELDEBEX.Utils.Mail.Interface
{
    public static class RegEx
    {
        private static readonly Regex Address = new Regex(@"[A-Za-z0-9._%+'=-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+", RegexOptions.Compiled);

        /// <summary>Every e-mail address in the text, in order.</summary>
        public static string[] findEmailAddresses(string text)
        {
            return Address.Matches(text ?? string.Empty).Cast<Match>().Select(m => m.Value.TrimEnd('.')).ToArray();
        }
    }
}

namespace PELDEBEX.Utils.Mail
{
    public enum Importance { Low, Normal, High }

    public enum SslStartupMode { None, UseImplicitSsl, UseStartTls }

    public enum MailProtocol { Pop3, Imap }

    /// <summary>iCalendar METHOD: REQUEST = Request, REPLY = CREATE, CANCEL = CANCEL; any other = None.</summary>
    public enum CalendarMethod { None, Request, CREATE, CANCEL }

    /// <summary>iCalendar PARTSTAT (NEEDS-ACTION when absent).</summary>
    public enum ParticipationStatus { NeedsAction, Accepted, Declined, Tentative, Delegated }

    public enum EmailHeaderType
    {
        MessageId, From, To, Cc, UserId, XFrom, XOrigin, Direction, EmailNotifyDeliveryFailed, Lines,
        BulkEmailId, BulkEmailItemId, BulkEntityType, BulkEntityId, OutlookEntryId, OutlookStoreId,
        OutlookFolderId, InfoFloMicrosoft365Id, InfoFloGoogleId
    }

    public static class InternalEmailHeaderType
    {
        /// <summary>"Message-ID", "From", "To", "Cc" for those types, "X-PELDEBEX-" + name for the others.</summary>
        public static string GetHeaderName(EmailHeaderType type)
        {
            switch (type)
            {
                case EmailHeaderType.MessageId: return "Message-ID";
                case EmailHeaderType.From: return "From";
                case EmailHeaderType.To: return "To";
                case EmailHeaderType.Cc: return "Cc";
                default: return "X-PELDEBEX-" + type;
            }
        }
    }

    public interface IAttachment
    {
        string Filename { get; }
        string ContentType { get; }
        bool IsFileAttachment { get; }
        long Size { get; }
        byte[] GetData();
        /// <summary>Writes the content into the folder, over an existing file of that name (both callers
        /// pass overwrite = true). Returns the full path written.</summary>
        string SaveToFolder(string folder, bool overwrite);
    }

    internal sealed class MailAttachment : IAttachment
    {
        private readonly MimeEntity entity;
        private byte[] data;

        public MailAttachment(MimeEntity entity)
        {
            this.entity = entity;
        }

        public string Filename => GetFilename(entity) ?? string.Empty;
        public string ContentType => entity.ContentType.MimeType.ToLowerInvariant();
        public bool IsFileAttachment => !string.IsNullOrEmpty(GetFilename(entity));
        public long Size => GetData().Length;

        public byte[] GetData()
        {
            if (data == null)
            {
                if (entity is MimePart part) data = Decode(part);
                else using (var stream = new MemoryStream())
                {
                    ((MessagePart)entity).Message?.WriteTo(stream);
                    data = stream.ToArray();
                }
            }
            return data;
        }

        public string SaveToFolder(string folder, bool overwrite)
        {
            Directory.CreateDirectory(folder);
            string name = string.Concat((Filename.Length > 0 ? Filename : "attachment")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, GetData());
            return Path.GetFullPath(path);
        }

        internal static string GetFilename(MimeEntity entity) =>
            entity.ContentDisposition?.FileName ?? entity.ContentType.Name;

        internal static byte[] Decode(MimePart part)
        {
            using (var stream = new MemoryStream())
            {
                part.Content?.DecodeTo(stream);
                return stream.ToArray();
            }
        }
    }

    public class Attendee
    {
        public string Email { get; internal set; }
        public ParticipationStatus Status { get; internal set; }
    }

    /// <summary>The first VEVENT of an iCalendar object with the calendar's METHOD.</summary>
    public class Event
    {
        public CalendarMethod Method { get; private set; }
        public string UID { get; private set; }
        public IList<Attendee> Attendees { get; } = new List<Attendee>();

        /// <summary>Null when the text holds no VEVENT.</summary>
        internal static Event Parse(string text)
        {
            Event result = null;
            CalendarMethod method = CalendarMethod.None;
            bool inEvent = false;
            foreach (string line in Regex.Replace(text ?? string.Empty, @"\r?\n[ \t]", string.Empty).Split('\r', '\n'))
            {
                // The value starts at the first colon outside a quoted parameter value.
                int colon = -1;
                for (int i = 0, quotes = 0; i < line.Length && colon < 0; i++)
                {
                    if (line[i] == '"') quotes++;
                    else if (line[i] == ':' && quotes % 2 == 0) colon = i;
                }
                if (colon < 0) continue;
                string head = line.Substring(0, colon), value = line.Substring(colon + 1).Trim();
                string name = head.Split(';')[0].Trim().ToUpperInvariant();
                if (name == "METHOD")
                {
                    switch (value.ToUpperInvariant())
                    {
                        case "REQUEST": method = CalendarMethod.Request; break;
                        case "REPLY": method = CalendarMethod.CREATE; break;
                        case "CANCEL": method = CalendarMethod.CANCEL; break;
                    }
                }
                else if (name == "BEGIN" && value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase) && result == null)
                {
                    result = new Event();
                    inEvent = true;
                }
                else if (name == "END" && value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                {
                    inEvent = false;
                }
                else if (inEvent && name == "UID")
                {
                    result.UID = value;
                }
                else if (inEvent && name == "ATTENDEE")
                {
                    var partStat = Regex.Match(head, @";PARTSTAT=""?([^;:""]*)", RegexOptions.IgnoreCase).Groups[1].Value.ToUpperInvariant();
                    result.Attendees.Add(new Attendee
                    {
                        Email = Regex.Replace(value, "^mailto:", string.Empty, RegexOptions.IgnoreCase),
                        Status = partStat == "ACCEPTED" ? ParticipationStatus.Accepted
                            : partStat == "DECLINED" ? ParticipationStatus.Declined
                            : partStat == "TENTATIVE" ? ParticipationStatus.Tentative
                            : partStat == "DELEGATED" ? ParticipationStatus.Delegated
                            : ParticipationStatus.NeedsAction
                    });
                }
            }
            if (result != null) result.Method = method;
            return result;
        }
    }
}
