// Replaces the cluster's client notification message (PELDEBEX.ServerCluster.Core): its type, the
// users it goes to and its payload carried as JSON.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PELDEBEX.ServerCluster.Core
{
    public enum MessageType
    {
        EmailNew,
        NewEmailClient,
        NewEmailImport,
        CalendarRecordChanged
    }

    [Serializable]
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs()
        {
        }

        public MessageEventArgs(MessageType type, object payload)
        {
            MessageType = type;
            MessageContent = payload as string ?? JsonConvert.SerializeObject(payload);
        }

        public MessageType MessageType { get; set; }
        public List<Guid> ToUserIds { get; set; } = new List<Guid>();
        public int TryTimes { get; set; }
        public string MessageContent { get; set; }
    }
}
