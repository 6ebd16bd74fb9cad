/*
 * Moves messages between this gateway and message queues. SendMessage opens a queue by path for
 * each call and sends one object to it. Start begins a receive loop on the client notify queue,
 * and each MessageEventArgs it receives is passed to the internal message server. A delivery that
 * fails is sent back to the same queue with a raised try count and a lower priority, up to ten
 * times. Listening needs Start to be called, and Stop leaves it running.
 */
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.Utils.Common;
using System;
using System.Reflection;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class MessageDeliver : IMessageDeliver, IMonitor
    {
        private static readonly ILogger _logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// This field is static, so each new MessageDeliver replaces the factory for all instances,
        /// and the last one constructed wins.
        /// </summary>
        private static IMessageQueueFactory _messageQueueFactory;
        private readonly TimeSpan _logErrorInterval;
        private readonly IMessageServerInternal _messageServer;
        private readonly string _notifyTransportReadPath;
        private DateTime _lastLogError;
        private IMessageQueue _queue;

        public MessageDeliver(IMessageQueueFactory messageQueueFactory, IEmailGatewaySettings emailGatewaySettings, IMessageServerInternal messageServerInternal)
        {
            // Errors are logged at most once per interval.
            _logErrorInterval = new TimeSpan(0, 3, 0);
            // The clock starts at construction, so an error within the first three minutes is not
            // logged: built at minute 0 and failing at minute 2, the 2 minutes are not above 3, so
            // logging is skipped.
            _lastLogError = DateTime.UtcNow;
            _messageServer = messageServerInternal;
            _messageQueueFactory = messageQueueFactory;
            _notifyTransportReadPath = emailGatewaySettings.ClientNotifyQueuePath;
        }

        /// <summary>
        /// Opens the queue at msmqPath for this call only, sends messageObj under label, and closes
        /// the queue even if the send fails. Any error is logged and rethrown as an
        /// ApplicationException that keeps the message and the inner exception.
        /// </summary>
        public void SendMessage(string msmqPath, string label, object messageObj)
        {
            _logger.LogDebug("Message written to {msmqPath} with {label}", msmqPath, label);
            try
            {
                if (_messageQueueFactory == null)
                {
                    throw new ApplicationException("Cannot Invoke Life Cycle method where a IMessageQueueFactory instance has not been set");

                }
                var iQueue = _messageQueueFactory.SafeCreate(msmqPath);
                iQueue.DefaultPropertiesToSend.Recoverable = true;
                try
                {
                    iQueue.Send(messageObj, label);
                }
                finally
                {
                    iQueue.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending message");
                throw new ApplicationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Listening runs as a chain: BeginReceive raises ReceiveCompleted, and the handler below
        /// starts the next receive itself. Errors here are only logged, so a failed start leaves no
        /// listener running and the caller is not told.
        /// </summary>
        public void Start()
        {
            try
            {
                _queue = _messageQueueFactory.SafeCreate(_notifyTransportReadPath);
                _queue.DefaultPropertiesToSend.Recoverable = true;
                _queue.ReceiveCompleted += MyQueueReceiveCompleted;
                _queue.BeginReceive();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting delivery message queue listening");
            }
        }

        public void Stop()
        {
            // Does nothing: the queue stays open and the handler stays attached.
            return;
        }

        // Event handler method defined to handle received messages. 
        private void MyQueueReceiveCompleted(object sender, IReceiveCompletedEventArgs asynchronousResult)
        {
            _logger.LogDebug("MyQueueReceiveCompleted-Entering");
            MessageEventArgs messageEventArgs = null;
            IMessage message = null;
            // Connect to the queue.
            try
            {
                // The queue is taken from the event sender, and its formatter is set to read
                // bodies as MessageEventArgs before EndReceive, so the cast below gets that type.
                _queue = (IMessageQueue)sender;
                ((IXmlMessageFormatter)_queue.Formatter).TargetTypes =
                    new Type[] { typeof(MessageEventArgs) };
                // End the asynchronous receive operation.
                message = _queue.EndReceive(asynchronousResult.AsyncResult);
                if (message == null)
                {
                    _logger.LogWarning("No message read from queue {path}", _queue.Path);
                    // The finally block still runs on this return, so receiving restarts.
                    return;
                }
                messageEventArgs = (MessageEventArgs)message.Body;
                _messageServer.SendMessage(messageEventArgs);
            }
            catch (Exception ex)
            {
                if (DateTime.UtcNow.Subtract(_lastLogError) > _logErrorInterval)
                {
                    _lastLogError = DateTime.UtcNow;
                    _logger.LogError(ex, "Error sending messages");
                }
                try
                {
                    // Retry email
                    if (messageEventArgs != null && messageEventArgs.TryTimes < 10)
                    {
                        messageEventArgs.TryTimes++;

                        var messageToResend = _messageQueueFactory.CreateMessage();
                        // message is non-null here, because messageEventArgs is only set from its
                        // body.
                        messageToResend.Label = message.Label;
                        messageToResend.Body = messageEventArgs;
                        if (messageEventArgs.TryTimes <= 3)
                        {
                            messageToResend.Priority = MessagePriority.AboveNormal;
                        }
                        else if (messageEventArgs.TryTimes <= 7)
                        {
                            messageToResend.Priority = MessagePriority.Normal;
                        }
                        else
                        {
                            messageToResend.Priority = MessagePriority.BelowNormal;
                        }
                        // The message is re-sent to the same queue it came from, so it is received
                        // again by this handler; the pause spreads the ten tries over ten seconds.
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                        _queue.Send(messageToResend, message.Label);
                    }
                    else if (messageEventArgs != null)
                    {
                        _logger.LogError(ex, "Message dropped after {TryTimes} tries", messageEventArgs.TryTimes);
                    }
                }
                catch (Exception ex1)
                {
                    _logger.LogError(ex1, "Error resending messages");
                }
            }
            finally
            {
                // Restart the asynchronous receive operation.
                try
                {
                    // This runs on every path, including the null-message return and after a
                    // retry, so one bad message does not end listening. If this call fails, no
                    // receive is pending and the handler is not raised again.
                    _queue.BeginReceive();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error restarting the _queue asynchronous receive operation");
                }
            }
        }

    }

}
