// Stands in for the cluster's message server (PELDEBEX.ServerCluster.Message), which pushes notifications to
// connected clients, and for its one-shot queue sender (PELDEBEX.ServerCluster.Message.Delegate): here each
// notification is logged, and ProcessMessage sends into the in-process queue of that path.
using System.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message
{
    public interface IMessageServerInternal
    {
        void SendMessage(MessageEventArgs args);
    }

    public class MessageServerLog : IMessageServerInternal
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(MessageServerLog));

        public void SendMessage(MessageEventArgs args)
        {
            Logger.LogInformation("Message {MessageType} to [{ToUserIds}]: {MessageContent}", args.MessageType,
                string.Join(", ", (args.ToUserIds ?? Enumerable.Empty<System.Guid>()).Select(id => id.ToString())),
                args.MessageContent);
        }
    }
}

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public static class ProcessMessage
    {
        public static void SendMessage(string queuePath, string label, MessageEventArgs args)
        {
            var queue = new MessageQueueFactory().SafeCreate(queuePath);
            queue.DefaultPropertiesToSend.Recoverable = true;
            queue.Send(args, label);
            queue.Close();
        }
    }
}
