/*
 * Runs the gateway's outgoing delivery on two background threads. The main thread scans the
 * outgoing mailbox every second and finds each file's outgoing server from its From address. It
 * puts the file on that server's send queue, then dequeues files and starts one send task per free
 * slot, up to each server's configured concurrency. A second thread wakes every five minutes and
 * cancels tasks running longer than twenty minutes. Start must be called to begin. The
 * dictionaries shared by the loop, the task continuations and the cleaner are guarded by one lock.
 */
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.Library.Mail;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using log4net;

namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    /// <summary>
    /// Built through the internal constructor with all collaborators passed in; Start and Stop
    /// control the two worker threads.
    /// </summary>
    public class DeliveryScheduler : IMonitor
    {
        private static readonly ILog MyLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Pause between passes of Begin's loop and after a logged error: one second, set in the
        /// constructor.
        /// </summary>
        private readonly TimeSpan MyCheckInterval;
        /// <summary>
        /// Pause between Clean's sweeps, five minutes, so a task can run up to about 25 minutes
        /// before its cancel is signalled.
        /// </summary>
        private readonly TimeSpan MyCleanInterval;

        private readonly IEmailSendQueue MyEmailSendQueue;
        private readonly ISmtpConfigurationDao MySmtpConfigurationDao;
        private readonly IAccountDao MyAccountDao;
        private readonly IEmailDelivery MyEmailDelivery;
        private readonly IMailBox MyMailBox;
        private readonly IMailMessageUtils MyMailMessageUtils;
        private readonly IFileIO MyFileIO;
        private readonly IGuid MyGuid;
        private readonly IDateTime MyDateTime;

        /// <summary>
        /// Lower-cased server name to its maximum number of concurrent sends; null until Init first
        /// succeeds, which Begin uses as its signal to load.
        /// </summary>
        private IDictionary<string, int> MyServerNameConcurrenceDictionary;
        /// <summary>
        /// Sender address to lower-cased outgoing server name, matched without regard to case;
        /// accounts with no outgoing server name are left out.
        /// </summary>
        private IDictionary<string, string> MyAccountDictionary;

        /// <summary>
        /// Per server name, the send tasks now running, each keyed by a fresh Guid; the inner count
        /// is how many of that server's slots are in use.
        /// </summary>
        private readonly IDictionary<string, IDictionary<Guid, SmtpTask>> MyServerNameMapSmtpTaskDictionary;
        /// <summary>
        /// Files that have a send task running, mapped to the priority they were dequeued with; Run
        /// skips these files when scanning the mailbox.
        /// </summary>
        private readonly IDictionary<string, int> MyFileNamePriorityDictionary;
        /// <summary>
        /// Guards the two dictionaries above and every queue call, since Run, Clean and task
        /// continuations on pool threads all touch them.
        /// </summary>
        private readonly object MyLock;

        private Thread MyThread;
        private Thread MyCleanThread;

        internal DeliveryScheduler(IEmailSendQueue emailSendQueue, ISmtpConfigurationDao smtpConfigurationDao,
            IAccountDao accountDao, IEmailDelivery emailDelivery, IMailBox mailBox, IMailMessageUtils mailMessageUtils,
            IFileIO fileIO, IGuid guid, IDateTime dateTime)
        {
            MyCheckInterval = TimeSpan.FromSeconds(1);
            MyCleanInterval = TimeSpan.FromMinutes(5);

            MyServerNameMapSmtpTaskDictionary = new Dictionary<string, IDictionary<Guid, SmtpTask>>();
            MyFileNamePriorityDictionary = new Dictionary<string, int>();
            MyLock = new object();

            MyEmailSendQueue = emailSendQueue;
            MySmtpConfigurationDao = smtpConfigurationDao;
            MyAccountDao = accountDao;
            MyEmailDelivery = emailDelivery;
            MyMailBox = mailBox;
            MyMailMessageUtils = mailMessageUtils;
            MyFileIO = fileIO;
            MyGuid = guid;
            MyDateTime = dateTime;
        }

        /// <summary>
        /// Both are background threads, so neither keeps the process alive.
        /// </summary>
        public void Start()
        {
            MyThread = new Thread(Begin) { Name = "EmailGateway Delivery", IsBackground = true };
            MyThread.Start();
            MyLog.Debug("Start Main Thread");

            MyCleanThread = new Thread(Clean) { Name = "EmailGateway Clean", IsBackground = true };
            MyCleanThread.Start();
            MyLog.Debug("Start Clean Thread");
        }

        /// <summary>
        /// Aborts and then waits for each live thread; both loops reset the abort and break, so
        /// Join returns once the current step ends.
        /// </summary>
        public void Stop()
        {
            if (MyThread != null && MyThread.IsAlive)
            {
                MyThread.Abort();
                MyThread.Join();
            }

            if (MyCleanThread != null && MyCleanThread.IsAlive)
            {
                MyCleanThread.Abort();
                MyCleanThread.Join();
            }
        }

        private void Begin()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        // Load AccountDictionary & ServerNameMapConcurrenceDictionary; a failed
                        // load is retried on the next pass.
                        if (MyServerNameConcurrenceDictionary == null)
                            Init();
                        Run();

                        Thread.Sleep(MyCheckInterval);
                    }
                    catch (ThreadAbortException e)
                    {
                        // Resetting lets the thread leave through the break instead of the abort
                        // being raised again at the end of the catch.
                        Thread.ResetAbort();
                        MyLog.Error("Begin", e);
                        break;
                    }
                    catch (Exception e)
                    {
                        // Any other error, such as a failed Init or Run, is logged and the loop
                        // goes on after one interval.
                        MyLog.Error("Begin", e);
                        Thread.Sleep(MyCheckInterval);
                    }
                }
            }
            catch (Exception e)
            {
                MyLog.Error("Begin", e);
            }
        }

        /// <summary>
        /// Reloads both lookups from the DAOs, replacing each field whole. A duplicate key in
        /// either ToDictionary, such as two accounts whose addresses differ only in case, throws to
        /// the caller. If only the second one throws, the new account map is kept beside the old
        /// concurrency map.
        /// </summary>
        internal void Init()
        {
            IList<Account> accountList = MyAccountDao.LoadAll();
            MyAccountDictionary = accountList
                .Where(account => account.OutgoingServer != null && !string.IsNullOrWhiteSpace(account.OutgoingServer.Name))
                .ToDictionary(account => account.EmailAddress, account => account.OutgoingServer.Name.ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);

            IList<SmtpConfiguration> smtpConfigurationList = MySmtpConfigurationDao.LoadAll();
            // Server names are lower-cased here as in the account map values, so the names queued
            // in Run match the keys walked in the delivery phase.
            MyServerNameConcurrenceDictionary = smtpConfigurationList.ToDictionary(key => key.ServerName.ToLowerInvariant(), value => value.MaxConcurrence);
        }

        internal void Run()
        {
            // Only files named like Email.*.eml in the outgoing folder are picked up.
            string[] emailFileList = MyFileIO.GetFiles(MyMailBox.Outgoing, "Email.*.eml");

            foreach (string emailFile in emailFileList)
            {
                bool contains;
                // Files with a running send are skipped, so a file still on disk during its send
                // is not queued a second time.
                using (TimedLock.Lock(MyLock))
                {
                    contains = MyFileNamePriorityDictionary.ContainsKey(emailFile);
                }
                if (contains)
                {
                    continue;
                }

                string emailAddress = MyMailMessageUtils.GetFromEmailAddress(emailFile);

                if (string.IsNullOrWhiteSpace(emailAddress))  // Invalid From Address
                {
                    // The sender is notified and the file is moved to the undeliverable folder
                    // under the same name, so later scans no longer see it.
                    MyEmailDelivery.SendFailedDeliveryNotify(emailFile, "Email Address is invalid.");
                    var file = Path.Combine(MyMailBox.UnDeliverable, Path.GetFileName(emailFile));
                    MyFileIO.SafeMove(emailFile, file);
                    continue;
                }

                // Lower-cased; the account keys compare without regard to case.
                emailAddress = emailAddress.ToLowerInvariant();

                // Lookup ServerName
                string serverName;
                bool found = MyAccountDictionary.TryGetValue(emailAddress, out serverName);

                if (found)
                {
                    using (TimedLock.Lock(MyLock))
                    {
                        // Queue calls hold the lock because continuations re-enqueue failed files
                        // from pool threads.
                        MyEmailSendQueue.Eequeue(serverName, emailAddress, emailFile);
                    }
                }
                else   // load account from database
                {
                    // An unknown sender triggers a full reload of accounts and server limits,
                    // which picks up accounts added since the last load; if the sender is still
                    // missing, the file is rejected.
                    Init();
                    found = MyAccountDictionary.TryGetValue(emailAddress, out serverName);

                    if (found)
                    {
                        using (TimedLock.Lock(MyLock))
                        {
                            MyEmailSendQueue.Eequeue(serverName, emailAddress, emailFile);
                        }
                    }
                    else
                    {
                        MyEmailDelivery.SendFailedDeliveryNotify(emailFile, "Account is not found.");
                        var file = Path.Combine(MyMailBox.UnDeliverable, Path.GetFileName(emailFile));
                        MyFileIO.SafeMove(emailFile, file);
                    }
                }
            }

            // Deliver
            foreach (KeyValuePair<string, int> pair in MyServerNameConcurrenceDictionary)
            {
                // Only servers in the concurrency map are walked, so files queued under any other
                // server name are not dequeued here.
                string serverName = pair.Key;
                int concurrence = pair.Value;
                int count;
                IDictionary<Guid, SmtpTask> smtpTaskDictionary;

                using (TimedLock.Lock(MyLock))
                {
                    count = MyServerNameMapSmtpTaskDictionary.TryGetValue(serverName, out smtpTaskDictionary)
                        ? smtpTaskDictionary.Count
                        : 0;
                }

                // Fills only the free slots: with a limit of 5 and 3 tasks running, at most two
                // files are dequeued this pass.
                for (int i = count; i < concurrence; i++)
                {
                    int priority;
                    string emailFile;
                    string errorMessage = null;
                    using (TimedLock.Lock(MyLock))
                    {
                        emailFile = MyEmailSendQueue.Dequeue(serverName, out priority, out errorMessage);
                    }

                    // Each failed send re-enqueues with priority one lower, starting from the
                    // default 0. If the queue returns the stored priority, a file's tenth failure
                    // brings it back at -10, and it is rejected with the last error message.
                    if (priority <= -10)
                    {
                        MyEmailDelivery.SendFailedDeliveryNotify(emailFile, errorMessage);
                        string file = Path.Combine(MyMailBox.UnDeliverable, Path.GetFileName(emailFile));
                        MyFileIO.SafeMove(emailFile, file);
                        continue;
                    }

                    // A null file means this server's queue is empty, which ends its loop.
                    if (emailFile == null)      // Empty
                    {
                        break;
                    }

                    // The task is created unstarted so it can be registered under the lock before
                    // it runs.
                    var cts = new CancellationTokenSource();
                    Task task = new Task(() => MyEmailDelivery.Send(emailFile), cts.Token);
                    var guid = MyGuid.NewGuid();

                    using (TimedLock.Lock(MyLock))
                    {
                        bool found = MyServerNameMapSmtpTaskDictionary.TryGetValue(serverName, out smtpTaskDictionary);

                        if (!found)
                        {
                            smtpTaskDictionary = new Dictionary<Guid, SmtpTask>();
                            MyServerNameMapSmtpTaskDictionary.Add(serverName, smtpTaskDictionary);
                        }

                        // Registering before task.Start keeps the continuation from removing
                        // entries that are not there yet; this start time is what Clean measures
                        // against.
                        smtpTaskDictionary.Add(guid, new SmtpTask { CancellationTokenSource = cts, StartTime = MyDateTime.UtcNow });
                        MyFileNamePriorityDictionary.Add(emailFile, priority);
                    }
                    task.Start();
                    // Runs when the send ends, also after a cancel from Clean, so its entries are
                    // always removed.
                    task.ContinueWith(delegate (Task t)
                    {
                        using (TimedLock.Lock(MyLock))
                        {
                            if (t.Status != TaskStatus.RanToCompletion)
                            {
                                // On failure or cancel, the From address is read again from the
                                // file and the file is requeued one priority lower.
                                string address = MyMailMessageUtils.GetFromEmailAddress(emailFile);
                                // The inner exception's message, when present, replaces the error
                                // carried from Dequeue, so the latest failure reaches the final
                                // notification.
                                if (t.Exception != null && t.Exception.InnerException != null && !string.IsNullOrWhiteSpace(t.Exception.InnerException.Message))
                                    errorMessage = t.Exception.InnerException.Message;
                                MyEmailSendQueue.Eequeue(serverName, address, emailFile, errorMessage, priority - 1);
                            }
                            // Removing the entries frees the server slot for the next Run pass.
                            MyServerNameMapSmtpTaskDictionary[serverName].Remove(guid);
                            MyFileNamePriorityDictionary.Remove(emailFile);
                        }
                    });
                }
            }

        }

        /// <summary>
        /// Every five minutes, under the lock, signals cancel for each task started more than 20
        /// minutes earlier. For example, a task started 21 minutes before a sweep is cancelled,
        /// while one started 19 minutes before waits for the next sweep.
        /// </summary>
        public void Clean()
        {
            while (true)
            {
                try
                {
                    using (TimedLock.Lock(MyLock))
                    {
                        foreach (var serverDic in MyServerNameMapSmtpTaskDictionary)
                        {
                            foreach (var taskDic in serverDic.Value.Values)
                            {
                                if ((MyDateTime.UtcNow - taskDic.StartTime).TotalMinutes >20)
                                    taskDic.CancellationTokenSource.Cancel();
                            }
                        }
                    }
                    Thread.Sleep(MyCleanInterval);
                }
                catch (ThreadAbortException e)
                {
                    // Same exit path as Begin: reset, log and leave the loop, so Stop's Join
                    // returns.
                    Thread.ResetAbort();
                    MyLog.Error("Clean", e);
                    break;
                }
                catch (Exception e)
                {
                    MyLog.Error("Clean", e);
                    Thread.Sleep(MyCleanInterval);
                }
            }
        }

    }//close class
}//close namespace
