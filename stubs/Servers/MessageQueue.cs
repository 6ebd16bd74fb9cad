// Stands in for the cluster's MSMQ message queue wrapper (PELDEBEX.ServerCluster.Message.Queue), since MSMQ
// cannot be had: one in-process queue per path, shared by the whole process; higher MessagePriority first,
// FIFO within one priority; BeginReceive raises ReceiveCompleted on a thread-pool thread once a message is there.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public enum MessagePriority
    {
        BelowNormal,
        Normal,
        AboveNormal
    }

    public interface IMessage
    {
        object Body { get; set; }
        string Label { get; set; }
        MessagePriority Priority { get; set; }
    }

    public interface IXmlMessageFormatter
    {
        Type[] TargetTypes { get; set; }
    }

    public interface IReceiveCompletedEventArgs
    {
        IAsyncResult AsyncResult { get; }
    }

    public interface IMessageQueue
    {
        string Path { get; }
        IXmlMessageFormatter Formatter { get; }
        DefaultPropertiesToSend DefaultPropertiesToSend { get; }
        event EventHandler<IReceiveCompletedEventArgs> ReceiveCompleted;
        void Send(object body, string label);
        IAsyncResult BeginReceive();
        IMessage EndReceive(IAsyncResult asyncResult);
        void Close();
    }

    public interface IMessageQueueFactory
    {
        IMessageQueue SafeCreate(string path);
        IMessage CreateMessage();
    }

    public class DefaultPropertiesToSend
    {
        /// <summary>Kept for the callers; the in-process queue does not outlive the process.</summary>
        public bool Recoverable { get; set; }
    }

    /// <summary>
    /// TargetTypes is kept but never read: bodies are not serialized here, so a receiver gets the
    /// very object the sender passed. With MSMQ, by contrast, the XML formatter writes the body out
    /// as XML and rebuilds it on receive as one of these types, so the receiver there gets a
    /// separate copy.
    /// </summary>
    public class XmlMessageFormatter : IXmlMessageFormatter
    {
        public Type[] TargetTypes { get; set; } = new Type[0];
    }

    public class QueueMessage : IMessage
    {
        public object Body { get; set; }
        public string Label { get; set; }
        public MessagePriority Priority { get; set; } = MessagePriority.Normal;
    }

    public class MessageQueueFactory : IMessageQueueFactory
    {
        public IMessageQueue SafeCreate(string path)
        {
            return new InProcessMessageQueue(path);
        }

        public IMessage CreateMessage()
        {
            return new QueueMessage();
        }
    }

    /// <summary>
    /// A handle on the process-wide queue of one path. Every message is handed to exactly one pending
    /// receive, under the store's lock; handlers run on the thread pool with no lock held, so a handler may
    /// call BeginReceive again.
    /// </summary>
    public class InProcessMessageQueue : IMessageQueue
    {
        private static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);
        private readonly Store _store;

        public InProcessMessageQueue(string path)
        {
            Path = path;
            lock (Stores)
            {
                if (!Stores.TryGetValue(path, out _store))
                {
                    Stores[path] = _store = new Store();
                }
            }
        }

        public string Path { get; }
        public IXmlMessageFormatter Formatter { get; } = new XmlMessageFormatter();
        public DefaultPropertiesToSend DefaultPropertiesToSend { get; } = new DefaultPropertiesToSend();
        public event EventHandler<IReceiveCompletedEventArgs> ReceiveCompleted;

        public void Send(object body, string label)
        {
            var message = body is IMessage m
                ? new QueueMessage { Body = m.Body, Label = label ?? m.Label, Priority = m.Priority }
                : new QueueMessage { Body = body, Label = label };
            ReceiveResult receiver;
            lock (_store)
            {
                receiver = _store.Receivers.Count > 0 ? _store.Receivers.Dequeue() : null;
                if (receiver == null)
                {
                    _store.Messages[(int)message.Priority].Enqueue(message);
                    return;
                }
            }
            receiver.Complete(message);
        }

        public IAsyncResult BeginReceive()
        {
            var result = new ReceiveResult(this);
            IMessage message = null;
            lock (_store)
            {
                for (var p = _store.Messages.Length - 1; p >= 0 && message == null; p--)
                {
                    if (_store.Messages[p].Count > 0)
                    {
                        message = _store.Messages[p].Dequeue();
                    }
                }
                if (message == null)
                {
                    _store.Receivers.Enqueue(result);
                    return result;
                }
            }
            result.Complete(message);
            return result;
        }

        public IMessage EndReceive(IAsyncResult asyncResult)
        {
            var result = (ReceiveResult)asyncResult;
            result.AsyncWaitHandle.WaitOne();
            return result.Message;
        }

        /// <summary>Nothing to release: the queue lives in the process.</summary>
        public void Close()
        {
        }

        private void Raise(ReceiveResult result)
        {
            ReceiveCompleted?.Invoke(this, result);
        }

        private class Store
        {
            public readonly Queue<IMessage>[] Messages = CreateLevels();
            public readonly Queue<ReceiveResult> Receivers = new Queue<ReceiveResult>();

            private static Queue<IMessage>[] CreateLevels()
            {
                var levels = new Queue<IMessage>[(int)MessagePriority.AboveNormal + 1];
                for (var i = 0; i < levels.Length; i++)
                {
                    levels[i] = new Queue<IMessage>();
                }
                return levels;
            }
        }

        private class ReceiveResult : IAsyncResult, IReceiveCompletedEventArgs
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public ReceiveResult(InProcessMessageQueue queue)
            {
                Owner = queue;
            }

            public InProcessMessageQueue Owner { get; }
            public IMessage Message { get; private set; }
            public IAsyncResult AsyncResult => this;
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => _done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Message != null;

            /// <summary>Called once per result, outside the store's lock.</summary>
            public void Complete(IMessage message)
            {
                Message = message;
                _done.Set();
                ThreadPool.QueueUserWorkItem(_ => Owner.Raise(this));
            }
        }
    }
}
