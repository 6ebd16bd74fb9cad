/*
 * Polls the mailbox's Outgoing folder for .EML files, maps each sender address to an SMTP server
 * name, and queues the file under that server. It then starts background send tasks for each
 * configured server, up to that server's maximum concurrency. A file-detect thread runs Init and
 * Run with a one-second pause between passes, and a monitor thread cancels tokens of tasks older
 * than 20 minutes every five minutes. Both threads and the task continuations share the send
 * queue, the task table and the two file sets under one lock. Failed sends are requeued at a lower
 * priority, and files given up on get a failure notice and move to UnDeliverable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class DeliveryScheduler : IMonitor
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Pause after each Run pass, and also after an error, on the file-detect thread.
        /// </summary>
        private readonly TimeSpan _fileDetectInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Sweep interval of the monitor thread; together with its 20-minute age check, a task's
        /// token may be cancelled up to about 25 minutes after it started.
        /// </summary>
        private readonly TimeSpan _monitorInterval = TimeSpan.FromMinutes(5);
        private readonly IEmailSendQueue _emailSendQueue;
        private readonly ISmtpConfigurationDao _smtpConfigurationDao;
        private readonly IAccountService _accountService;
        private readonly IEmailDelivery _emailDelivery;
        private readonly IMailBox _mailBox;
        private readonly IMailMessageUtils _mailMessageUtils;
        private readonly IFileIO _fileIo;
        private readonly IGuid _guid;
        private readonly IDateTime _dateTime;
        /// <summary>
        /// Stays null until Init has finished, which is how the file-detect loop decides whether
        /// Init still has to run.
        /// </summary>
        private IDictionary<string, int> _smtpConfigurations; //ServerName, MaxConcurrency
        /// <summary>
        /// Keys compare case-insensitively. Microsoft 365 and Google accounts map to the fixed
        /// names "Microsoft365Account" and "GoogleAccount" rather than to a server name.
        /// </summary>
        private IDictionary<string, string> _emailAccountMap; //email address => SmtpServer
        /// <summary>
        /// The Count of each inner dictionary is the number of sends in flight for that server,
        /// which Run compares with the server's MaxConcurrence.
        /// </summary>
        private readonly IDictionary<string, IDictionary<Guid, SmtpTask>> _smtpTasks; //KEY: SmtpServerName, Value: (Guid - taskId, SmtpTask)
        /// <summary>
        /// Files with a created send task; added under the lock before the task starts and removed
        /// in its continuation.
        /// </summary>
        private readonly ISet<string> _bussyFiles = new HashSet<string>();
        /// <summary>
        /// Files enqueued by Run, so later polls skip them; a file is removed in its send task's
        /// continuation, whatever the outcome.
        /// </summary>
        private readonly ISet<string> _preSentFiles;
        /// <summary>
        /// Guards the send queue, _smtpTasks and both file sets, which are touched from the
        /// file-detect thread, the monitor thread and task continuations on pool threads.
        /// </summary>
        private readonly object _lock = new object();

        private Thread _fileDetectThread;
        private Thread _monitorThread;

        internal DeliveryScheduler(IEmailSendQueue emailSendQueue, ISmtpConfigurationDao smtpConfigurationDao,
            IAccountService accountService, IEmailDelivery emailDelivery, IMailBox mailBox, 
            IMailMessageUtils mailMessageUtils, IFileIO fileIO, IGuid guid, IDateTime dateTime)
        {
            _smtpTasks = new Dictionary<string, IDictionary<Guid, SmtpTask>>(StringComparer.OrdinalIgnoreCase);
            _preSentFiles = new HashSet<string>();
            _emailSendQueue = emailSendQueue;
            _smtpConfigurationDao = smtpConfigurationDao;
            _accountService = accountService;
            _emailDelivery = emailDelivery;
            _mailBox = mailBox;
            _mailMessageUtils = mailMessageUtils;
            _fileIo = fileIO;
            _guid = guid;
            _dateTime = dateTime;
        }

        /// <summary>
        /// Both threads are background threads, so they do not keep the process alive.
        /// </summary>
        public void Start()
        {
            _fileDetectThread = new Thread(StartFileDetectThread)
            {
                Name = "FileDetectThread",
                IsBackground = true
            };
            _fileDetectThread.Start();
            Logger.LogDebug("DeliveryScheduler FileDetectThread is starting...");
            _monitorThread = new Thread(StartMonitorThread)
            {
                Name = "MonitorThread",
                IsBackground = true
            };
            _monitorThread.Start();
            Logger.LogDebug("DeliveryScheduler MonitorThread is starting...");
        }

        /// <summary>
        /// Each loop catches the ThreadAbortException, resets it and breaks, so Join returns once
        /// the loop has ended.
        /// </summary>
        public void Stop()
        {
            if (_fileDetectThread != null && _fileDetectThread.IsAlive)
            {
                _fileDetectThread.Abort();
                _fileDetectThread.Join();
            }
            if (_monitorThread != null && _monitorThread.IsAlive)
            {
                _monitorThread.Abort();
                _monitorThread.Join();
            }
        }

        private void StartFileDetectThread()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        // The accounts are loaded in the loop, so a failed load is retried on the
                        // next poll.
                        if (_smtpConfigurations == null)
                        {
                            Init();
                        }
                        Run();
                        Thread.Sleep(_fileDetectInterval);
                    }
                    catch (ThreadAbortException ex)
                    {
                        // ResetAbort cancels the pending abort so the break, not a re-raised abort
                        // at the end of the catch, ends the loop.
                        Thread.ResetAbort();
                        Logger.LogError(ex, "Thread was Abort");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error, from Init, Run or a single file, is logged and polling
                        // goes on after the usual pause.
                        Logger.LogError(ex, "DeliveryScheduler FileDetectThread error");
                        Thread.Sleep(_fileDetectInterval);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "DeliveryScheduler FileDetectThread failed");
            }
        }

        /// <summary>
        /// Rebuilds both lookup tables from scratch. Email accounts whose outgoing server is
        /// missing or has a blank name are left out. The ToDictionary calls throw on a duplicate
        /// key, as does Add when a Microsoft 365 or Google address is already in the map. In either
        /// case _emailAccountMap may be left partly filled while _smtpConfigurations keeps its
        /// previous value.
        /// </summary>
        internal void Init()
        {
            var emailAccounts = _accountService.LoadAll<EmailAccount>(false);
            var microsoft365Accounts = _accountService.LoadAll<Microsoft365Account>(false);
            var googleAccounts = _accountService.LoadAll<GoogleAccount>(false);
            _emailAccountMap = emailAccounts
                .Where(e => e.OutgoingServer != null && !string.IsNullOrWhiteSpace(e.OutgoingServer.Name))
                .ToDictionary(e => e.EmailAddress.Trim(), e => e.OutgoingServer.Name.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var m365Account in microsoft365Accounts)
            {
                _emailAccountMap.Add(m365Account.EmailAddress, "Microsoft365Account");
            }
            foreach (var gAccount in googleAccounts)
            {
                _emailAccountMap.Add(gAccount.EmailAddress, "GoogleAccount");
            }

            var allConfigs = _smtpConfigurationDao.LoadAll();
            // Only servers listed here are dequeued in Run, so queue entries under any other
            // server name are never sent.
            _smtpConfigurations = allConfigs.ToDictionary(key => key.ServerName, value => value.MaxConcurrence, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Has two phases: the first queues newly found files by sender, and the second starts send
        /// tasks per configured server until each server's concurrency is used up.
        /// </summary>
        internal void Run()
        {
            bool isPreSent;
            bool isBussy;

            string[] emailFiles = _fileIo.GetFiles(_mailBox.Outgoing, "*.EML");

            foreach (var emailFile in emailFiles)
            {
                using (TimedLock.Lock(_lock))
                {
                    // Both sets are read under the lock because task continuations change them
                    // from other threads.
                    isBussy = _bussyFiles.Contains(emailFile);
                    isPreSent = _preSentFiles.Contains(emailFile);
                }

                if (isBussy || isPreSent)
                {
                    continue;
                }

                // With no readable sender the file can never be routed, so it gets a failure
                // notice and moves out of Outgoing so later polls don't pick it up.
                string emailAddress = _mailMessageUtils.GetFromEmailAddress(emailFile);
                if (string.IsNullOrWhiteSpace(emailAddress))
                {
                    _emailDelivery.SendFailedDeliveryNotify(emailFile, "Unable to get MailFrom from email file.");
                    string unDeliverablefilePath = Path.Combine(_mailBox.UnDeliverable, Path.GetFileName(emailFile));
                    _fileIo.SafeMove(emailFile, unDeliverablefilePath);
                    continue;
                }

                // The address is lower-cased and trimmed before lookup; the map ignores case, so
                // only the trim changes the match.
                emailAddress = emailAddress.ToLowerInvariant().Trim();
                if (_emailAccountMap.TryGetValue(emailAddress, out var smtpServer))
                {
                    using (TimedLock.Lock(_lock))
                    {
                        // The entry is queued with no comment and priority 0. It is marked
                        // pre-sent inside the same lock so the next poll does not queue it again.
                        _emailSendQueue.Enqueue(smtpServer, emailAddress, emailFile, null, 0);
                        _preSentFiles.Add(emailFile);
                    }
                    continue;
                }

                // An unknown sender forces a full reload of accounts and server configurations, so
                // an account added since the last load is found without a restart.
                Init();

                if (_emailAccountMap.TryGetValue(emailAddress, out smtpServer))
                {
                    using (TimedLock.Lock(_lock))
                    {
                        _emailSendQueue.Enqueue(smtpServer, emailAddress, emailFile, null, 0);
                        _preSentFiles.Add(emailFile);
                    }
                    continue;
                }

                // The sender is still unknown after the reload, so the file is treated as
                // undeliverable.
                _emailDelivery.SendFailedDeliveryNotify(emailFile, "Nonexistent account.");
                string filePath = Path.Combine(_mailBox.UnDeliverable, Path.GetFileName(emailFile));
                _fileIo.SafeMove(emailFile, filePath);
            }

            foreach (var smtpConfiguration in _smtpConfigurations)
            {
                var serverName = smtpConfiguration.Key;
                var maxSmtpConcurrency = smtpConfiguration.Value;
                int curSendingSmtpCount;
                using (TimedLock.Lock(_lock))
                {
                    curSendingSmtpCount = _smtpTasks.TryGetValue(serverName, out var serverTaskList)
                        ? serverTaskList.Count
                        : 0;
                }

                // For example, with MaxConcurrence 3 and one task already running, i takes the
                // values 1 and 2, so at most two new sends start on this pass.
                for (var i = curSendingSmtpCount; i < maxSmtpConcurrency; i++)
                {
                    string emailFile;
                    int priority;
                    string comments;
                    using (TimedLock.Lock(_lock))
                    {
                        emailFile = _emailSendQueue.Dequeue(serverName, out priority, out comments);
                    }

                    // Each failed send requeues the file at priority - 1, so a file queued at 0 is
                    // given up on when dequeued at -10, that is after ten failed sends. Giving up
                    // still uses one of this pass's slots.
                    if (priority <= -10)
                    {
                        Logger.LogError("Send email fail: {emailFile}", emailFile);
                        _emailDelivery.SendFailedDeliveryNotify(emailFile, comments);
                        var destinationFilePath = Path.Combine(_mailBox.UnDeliverable, Path.GetFileName(emailFile));
                        _fileIo.SafeMove(emailFile, destinationFilePath);
                        continue;
                    }

                    // Null means the server's queue is empty for now, so the remaining slots stay
                    // free.
                    if (emailFile == null)
                    {
                        break;
                    }

                    // A cancel issued before the send starts cancels the send only; the cleanup
                    // below still runs.
                    var cancellationTokenSource = new CancellationTokenSource();
                    // The task is created unstarted so it is registered in _smtpTasks and
                    // _bussyFiles before it can finish. Its continuation removes both entries and
                    // expects them to exist.
                    var task = new Task(() => _emailDelivery.Send(emailFile), cancellationTokenSource.Token);
                    Guid taskId = _guid.NewGuid();
                    using (TimedLock.Lock(_lock))
                    {
                        if (!_smtpTasks.TryGetValue(serverName, out var serverTaskList))
                        {
                            serverTaskList = new Dictionary<Guid, SmtpTask>();
                            _smtpTasks.Add(serverName, serverTaskList);
                        }
                        serverTaskList.Add(taskId, new SmtpTask
                        {
                            CancellationTokenSource = cancellationTokenSource,
                            StartTime = _dateTime.UtcNow
                        });
                        _bussyFiles.Add(emailFile);
                    }

                    // The continuation runs whether the send completes, faults or is cancelled. A
                    // cancelled task carries no exception, so the dequeued comments are kept. On
                    // failure the sender is read again from the file and the file is requeued one
                    // priority lower. In every case the task and both file marks are cleared.
                    task.ContinueWith((e) =>
                    {
                        using (TimedLock.Lock(_lock))
                        {
                            if (e.Status != TaskStatus.RanToCompletion)
                            {
                                var sender = _mailMessageUtils.GetFromEmailAddress(emailFile);
                                if (e.Exception?.InnerException != null && !string.IsNullOrWhiteSpace(e.Exception.InnerException.Message))
                                {
                                    comments = e.Exception.InnerException.Message;
                                }

                                Logger.LogError(e.Exception,
                                    "SmtpServer {serverName} from :{sender} - {email} delivery error. {errorMessage}",
                                    serverName, sender, emailFile, comments);
                                _emailSendQueue.Enqueue(serverName, sender, emailFile, comments, priority - 1);
                            }
                            _smtpTasks[serverName].Remove(taskId);
                            _preSentFiles.Remove(emailFile);
                            _bussyFiles.Remove(emailFile);
                        }
                    });
                    task.Start();
                }
            }
        }

        private void StartMonitorThread()
        {
            while (true)
            {
                try
                {
                    using (TimedLock.Lock(_lock))
                    {
                        foreach (var serverTasks in _smtpTasks)
                        {
                            foreach (var smtpTask in serverTasks.Value.Values)
                            {
                                // StartTime and this check both use the injected clock's UtcNow. A
                                // token is cancelled again on each sweep until the continuation
                                // removes the entry.
                                if ((_dateTime.UtcNow - smtpTask.StartTime).TotalMinutes > 20)
                                {
                                    smtpTask.CancellationTokenSource.Cancel();
                                }
                            }
                        }
                    }
                    Thread.Sleep(_monitorInterval);
                }
                catch (ThreadAbortException ex)
                {
                    Thread.ResetAbort();
                    Logger.LogError(ex, "Thread was Abort");
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "DeliveryScheduler MonitorThread error");
                    Thread.Sleep(_monitorInterval);
                }
            }
        }
    }
}
