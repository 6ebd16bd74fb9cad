// Replaces the cluster's delivery report reader (PELDEBEX.ServerCluster.Email): reads DSN
// (message/delivery-status) and MDN (message/disposition-notification) parts of a mail file with MimeKit.
using System;
using System.IO;
using System.Linq;
using MimeKit;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email
{
    public interface IDeliveryStatus
    {
        /// <summary>Message-ID of the reported message, without angle brackets.</summary>
        string OriginalMessageId { get; }
        bool IsDelivered { get; }
    }

    public interface IDeliveryStatusService
    {
        /// <summary>Null when the message is no delivery report.</summary>
        IDeliveryStatus GetDeliveryStatus(IMailMessage message);
    }

    public class DeliveryStatusService : IDeliveryStatusService
    {
        private static readonly string[] DeliveredActions = { "delivered", "relayed", "expanded" };

        public IDeliveryStatus GetDeliveryStatus(IMailMessage message)
        {
            if (string.IsNullOrEmpty(message?.Filename) || !File.Exists(message.Filename)) return null;
            using (var mime = MailMessage.Load(File.ReadAllBytes(message.Filename)))
            {
                var entities = mime.BodyParts.ToList();
                // The original message (or its headers) attached to the report.
                string attachedId = entities.OfType<MessagePart>().Select(p => p.Message?.MessageId).FirstOrDefault(id => !string.IsNullOrEmpty(id));

                var dsn = entities.OfType<MessageDeliveryStatus>().FirstOrDefault();
                if (dsn != null)
                {
                    var groups = dsn.StatusGroups;
                    string envelopeId = groups.Count > 0 ? groups[0]["Original-Envelope-Id"] : null;
                    var actions = groups.Skip(1).Select(g => g["Action"]?.Trim().ToLowerInvariant()).Where(a => !string.IsNullOrEmpty(a)).ToList();
                    return new DeliveryStatus(Clean(envelopeId) ?? attachedId, actions.Count > 0 && actions.All(DeliveredActions.Contains));
                }

                var mdn = entities.OfType<MessageDispositionNotification>().FirstOrDefault();
                if (mdn != null)
                    return new DeliveryStatus(Clean(mdn.Fields["Original-Message-ID"]) ?? attachedId, true);
            }
            return null;
        }

        private static string Clean(string id)
        {
            id = id?.Trim().Trim('<', '>').Trim();
            return string.IsNullOrEmpty(id) ? null : id;
        }

        private sealed class DeliveryStatus : IDeliveryStatus
        {
            public DeliveryStatus(string originalMessageId, bool isDelivered)
            {
                OriginalMessageId = originalMessageId;
                IsDelivered = isDelivered;
            }

            public string OriginalMessageId { get; }
            public bool IsDelivered { get; }
        }
    }
}
