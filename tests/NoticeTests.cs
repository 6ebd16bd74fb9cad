/*
 * Checks how queued notices are forwarded to the message server. One test sends a notice through a
 * started gateway's queue and then looks for the server's log line. The other wires a
 * MessageDeliver by hand to a server that always throws and to a queue factory that records each
 * message it creates. That test then reads the try count the server saw on each call and the
 * priority of each recorded resend. The deliverer fills both helper classes from other threads
 * while the test thread reads them, hence the concurrent queues.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Threading;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.ServerCluster.Message.Queue;
using Xunit;

namespace EmailGateway.Tests
{
    public class NoticeTests
    {
        [Fact]
        public void NoticesSentToTheNotifyQueueReachTheMessageServer()
        {
            using (var gateway = new TestGateway())
            {
                gateway.Start();
                var to = Guid.NewGuid();
                var content = "notice " + Guid.NewGuid();
                // The notice goes to the queue path from the app settings, the same one the
                // started gateway reads. The log line checked below carries the type, the
                // recipient list and the content.
                gateway.Program.MessageDeliver.SendMessage(ConfigurationManager.AppSettings["ClientNotifyQueuePath"],
                    EmailGatewayConstants.NotifyQueueLabel, new MessageEventArgs(MessageType.NewEmailClient, content) { ToUserIds = { to } });
                Assert.True(TestGateway.WaitFor(() => TestGateway.Log.Contains("Message NewEmailClient to [" + to + "]: " + content), 5));
            }
        }

        [Fact]
        public void FailedForwardsAreResentWithFallingPriorityUpToTenTimes()
        {
            // One first try plus ten resends, so the server should see try counts 0 to 10.
            const int calls = 11;
            var factory = new RecordingQueueFactory();
            var server = new FailingMessageServer();
            var path = "test-notify-" + Guid.NewGuid();
            var deliver = new MessageDeliver(factory, new Settings(path), server);
            deliver.Start();

            var started = DateTime.UtcNow;
            deliver.SendMessage(path, "label", new MessageEventArgs(MessageType.EmailNew, "retry me"));

            // The tries are a second apart, so a message server that is down for some seconds misses none.
            Assert.True(TestGateway.WaitFor(() => server.Tries.Count >= calls, 20));
            // Eleven tries a second apart span ten intervals, so more than nine seconds must have
            // passed.
            Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(9));
            // Waits past one more interval so that a twelfth try, if one were made, would break
            // the exact check below.
            Thread.Sleep(1500);
            Assert.Equal(Enumerable.Range(0, calls), server.Tries);
            // Each created message is a resend, in order, so the expected priorities run
            // AboveNormal for resends 1 to 3, Normal for 4 to 7 and BelowNormal for 8 to 10.
            Assert.Equal(Enumerable.Range(1, calls - 1).Select(t => t <= 3 ? MessagePriority.AboveNormal : t <= 7 ? MessagePriority.Normal : MessagePriority.BelowNormal),
                factory.Created.Select(m => m.Priority));
        }

        private sealed class Settings : IEmailGatewaySettings
        {
            public Settings(string path) => ClientNotifyQueuePath = path;
            public string ClientNotifyQueuePath { get; }
            public int NewEmailMessageCount => 20;
        }

        /// <summary>The message server, failing every call; keeps the try count of each call.</summary>
        private sealed class FailingMessageServer : IMessageServerInternal
        {
            public readonly ConcurrentQueue<int> Tries = new ConcurrentQueue<int>();

            public void SendMessage(MessageEventArgs args)
            {
                // The try is recorded before the throw, so every call counts even though each one
                // fails.
                Tries.Enqueue(args.TryTimes);
                throw new InvalidOperationException("message server down");
            }
        }

        /// <summary>The in-process queue factory, keeping the messages it creates (the resends).</summary>
        private sealed class RecordingQueueFactory : IMessageQueueFactory
        {
            private readonly MessageQueueFactory inner = new MessageQueueFactory();
            public readonly ConcurrentQueue<IMessage> Created = new ConcurrentQueue<IMessage>();

            /// <summary>
            /// Queues come from the real in-process factory; only message creation is recorded.
            /// </summary>
            public IMessageQueue SafeCreate(string path) => inner.SafeCreate(path);

            public IMessage CreateMessage()
            {
                var message = inner.CreateMessage();
                Created.Enqueue(message);
                return message;
            }
        }
    }
}
