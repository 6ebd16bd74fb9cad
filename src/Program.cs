/*
 * Wires up the email gateway by hand and runs it as a console process. Build creates one MailBox,
 * one EmailDao and one message deliverer and passes them to every processor, observer and sender.
 * Main then publishes two of those objects over .NET Remoting, starts the monitors and blocks
 * until Ctrl+C. Start and Stop walk the same five monitors, Stop in reverse, so Build must run
 * before either and Start before Stop.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Account;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Email.Interface;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Outlook.SyncHeader;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.ServerCluster.Sync.Google;
using PELDEBEX.ServerCluster.Sync.Integration;
using PELDEBEX.ServerCluster.Sync.Microsoft365;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using PELDEBEX.Utils.Mail.DotNetMail;
using Spring.Context.Support;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// The start: creates the gateway's classes from the settings, publishes its remote entry
    /// points, runs its monitors until Ctrl+C and then stops them.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// One logger, named after Program, serves both the static Main and the instance methods.
        /// </summary>
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Every object that Build creates is exposed so a caller of Build can reach it; within
        /// this class only Build sets them.
        /// </summary>
        public MailBox MailBox { get; private set; }
        public MessageDeliver MessageDeliver { get; private set; }
        public EmailClassifyProcessor EmailClassifyProcessor { get; private set; }
        public EmailProcessorManager IncomingManager { get; private set; }
        public EmailProcessorManager CaptureManager { get; private set; }
        public EmailProcessorManager ImportProcessorManager { get; private set; }
        public ImportProcessor ImportProcessor { get; private set; }
        public FolderObserver FolderObserver { get; private set; }
        public SyncFolderObserver SyncFolderObserver { get; private set; }
        public ImportFolderObserver ImportFolderObserver { get; private set; }
        public EmailSendQueue EmailSendQueue { get; private set; }
        public EmailSendTransactionDao EmailSendTransactionDao { get; private set; }
        public EmailSendingImpl EmailSendingImpl { get; private set; }
        public CaptureOutgoing CaptureOutgoing { get; private set; }
        public EmailSendService EmailSendService { get; private set; }
        public EmailDelivery EmailDelivery { get; private set; }
        public DeliveryScheduler DeliveryScheduler { get; private set; }
        public Importer Importer { get; private set; }
        public InvalidEmailService InvalidEmailService { get; private set; }
        public EmailGatewayStorageManager StorageManager { get; private set; }

        /// <summary>The gateway's own upload endpoint: client files go through the storage manager.</summary>
        public FileTransferServer UploadServer { get; private set; }

        /// <summary>
        /// A new array is built on each read, but it always holds the same instances; this order is
        /// the start order, and Stop reverses it.
        /// </summary>
        public IMonitor[] Monitors => new IMonitor[]
            { MessageDeliver, FolderObserver, SyncFolderObserver, ImportFolderObserver, DeliveryScheduler };

        public static void Main()
        {
            // Build runs before the channel opens, so the published objects exist by the time the
            // first remote call can arrive.
            var program = Build(ConfigurationManager.AppSettings);
            // Other servers of the cluster reach the gateway's remote entry points over TCP.
            var port = int.Parse(ConfigurationManager.AppSettings["RemotingPort"] ?? "8085");
            // int.Parse throws on a non-numeric RemotingPort before anything starts; when the
            // setting is absent the port is 8085. The false argument turns off channel security.
            ChannelServices.RegisterChannel(new TcpChannel(port), false);
            // Marshal publishes these existing instances under the URIs EmailSending and
            // EmailImport, so all remote callers share them with the local code.
            RemotingServices.Marshal(program.EmailSendingImpl, "EmailSending");
            RemotingServices.Marshal(program.Importer, "EmailImport");
            Logger.LogInformation("Remoting on port {Port}: EmailSending, EmailImport", port);
            // Stays unsignalled until Ctrl+C; Main blocks on it while the monitors run.
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event stops the runtime from ending the process at once, so
                // control returns past WaitOne and Stop runs.
                e.Cancel = true;
                stopped.Set();
            };
            // The remoting entry points are already live here, so remote calls can arrive before
            // the monitors start.
            program.Start();
            Logger.LogInformation("Email gateway running; press Ctrl+C to stop.");
            stopped.WaitOne();
            program.Stop();
            Logger.LogInformation("Email gateway stopped.");
        }

        /// <summary>
        /// Creates every class from the settings (MailRoot, DatabaseFile, FileDepot,
        /// ProcessBBLEmail, SkipProcessInternalEmail, InternalEmailDomain) and applies Schema.sql
        /// to the database. ClientNotifyQueuePath, NewEmailMessageCount, SmtpHost and SmtpPort are
        /// read from App.config by the classes that use them.
        /// </summary>
        public static Program Build(NameValueCollection settings)
        {
            var program = new Program();
            // This single MailBox, rooted at MailRoot, is shared by the observers, processors,
            // sender and storage manager below.
            var mailBox = program.MailBox = new MailBox(settings["MailRoot"], new DirectoryProxy());
            // Runs before any DAO is created; the schema file is looked up next to the executable,
            // not in the working directory.
            Access.Initialize(settings["DatabaseFile"], Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
            var accounts = new AccountService();
            // Registers the AccountService instance in a Spring context so that lookups through
            // ContextRegistry can find it.
            var context = new StaticApplicationContext();
            context.AddObject(accounts);
            ContextRegistry.RegisterContext(context);

            var gatewaySettings = new EmailGatewaySettings(null);
            var emailDao = new EmailDao(gatewaySettings);
            var messageDeliver = program.MessageDeliver =
                new MessageDeliver(new MessageQueueFactory(), gatewaySettings, new MessageServerLog());
            var mailUtils = new MailMessageUtils();
            // The depot stores files in the FileDepot folder. It is a separate FileTransferServer
            // from UploadServer, which writes through the mailbox storage manager.
            var depot = new FileTransferServer(new FileDepotStorageManager(settings["FileDepot"]));
            var bulkEmailSentOps = new BulkEmailSentOps();
            var headerPairs = new OutlookEmailHeaderPairService();
            var microsoft365 = new Microsoft365EmailSyncEntityStateService();
            var google = new GoogleEmailSyncEntityStateService();

            var classify = program.EmailClassifyProcessor =
                new EmailClassifyProcessor(emailDao, new LocalAppSettingsDao(settings), new ProjectService());
            var emailProcessor = new EmailProcessor(emailDao, bulkEmailSentOps,
                new EmailDepotProcessor(new EmailDepotManager(depot)), headerPairs, mailUtils,
                new DeliveryStatusService(), microsoft365, google);
            var duplicate = new DuplicateEmailProcessor(emailDao, headerPairs, microsoft365, google);
            var normal = new NormalEmailProcessor(emailDao);
            var calendar = new CalendarEmailProcessor(emailDao);
            var bulk = new BulkEmailProcessor(mailBox, new BulkEmailOps(), bulkEmailSentOps, mailUtils, new DateTimeProxy());
            var project = new ProjectEmailProcessor(emailDao);
            var unknown = new UnknownEmailProcessor(mailBox);
            var bbl = new BBLProcessor(emailDao);
            var relationship = new RelationshipProcessor(emailDao);
            var notify = new EmailNotifyProcessor(messageDeliver, gatewaySettings, emailDao);
            // The three managers share classify, emailProcessor and the other processors built
            // above. They differ only in the relationship processor, the notify processor and the
            // last flag.
            Func<IEmailProcessor, IEmailProcessor, bool, EmailProcessorManager> manager = (relations, notice, delete) =>
                new EmailProcessorManager(classify, relations, emailProcessor, duplicate, normal, calendar, notice, bulk,
                    project, unknown, bbl, delete);
            // Mail found by FolderObserver goes through this manager, which passes true for the
            // flag that capture sets to false.
            program.IncomingManager = manager(relationship, notify, true);
            // The delivery's IMAP step rereads the file after it is stored, so this one keeps it.
            program.CaptureManager = manager(relationship, notify, false);
            // Imported mail gets import-specific relationship and notify processors, so its
            // relations and notifications are built differently from live incoming mail.
            program.ImportProcessorManager = manager(new ImportRelationshipProcessor(emailDao),
                new ImportEmailNotifyProcessor(emailDao), true);

            // ImportProcessor receives the deliverer, settings and mailbox as well as its manager;
            // ImportFolderObserver below feeds it.
            program.ImportProcessor =
                new ImportProcessor(program.ImportProcessorManager, messageDeliver, gatewaySettings, mailBox);
            program.FolderObserver = new FolderObserver(program.IncomingManager, mailBox);
            program.SyncFolderObserver = new SyncFolderObserver(mailBox);
            program.ImportFolderObserver = new ImportFolderObserver(program.ImportProcessor, mailBox);

            var fileIo = new FileIO();
            // Main remotes this same instance, and EmailSendService and EmailDelivery use it, so
            // remote and local sends go through one object.
            var sending = program.EmailSendingImpl = new EmailSendingImpl(depot, emailDao, mailBox, mailUtils);
            program.CaptureOutgoing = new CaptureOutgoing(emailDao, new MailServerUtils(), mailUtils);
            program.EmailSendService = new EmailSendService(sending, new SyncAccountEmailSendLog(), accounts, accounts);
            program.EmailSendTransactionDao = new EmailSendTransactionDao(mailBox);
            // EmailDelivery gets CaptureOutgoing, the file-keeping CaptureManager, the send
            // service and the transaction store, which ties sending to capture.
            program.EmailDelivery = new EmailDelivery(sending, program.CaptureOutgoing, program.CaptureManager,
                program.EmailSendTransactionDao, fileIo, program.EmailSendService);
            program.EmailSendQueue = new EmailSendQueue();
            // AccountService fills two parameters here, as it does for EmailSendService, so one
            // instance serves both roles.
            program.DeliveryScheduler = new DeliveryScheduler(program.EmailSendQueue, accounts, accounts,
                program.EmailDelivery, mailBox, mailUtils, fileIo, new GuidProxy(), new DateTimeProxy());

            program.Importer = new Importer();
            program.InvalidEmailService = new InvalidEmailService(mailBox, mailUtils);
            program.StorageManager = new EmailGatewayStorageManager(mailBox);
            program.UploadServer = new FileTransferServer(program.StorageManager);
            return program;
        }

        public void Start()
        {
            // If a monitor's Start throws, the later monitors stay unstarted and the exception
            // leaves Main before it starts waiting.
            foreach (var monitor in Monitors)
            {
                monitor.Start();
                Logger.LogInformation("Started {Monitor}", monitor.GetType().Name);
            }
        }

        public void Stop()
        {
            // The reverse order stops DeliveryScheduler first and MessageDeliver last, so the
            // deliverer held by the notify processors and ImportProcessor outlives the observers
            // that feed them.
            foreach (var monitor in Enumerable.Reverse(Monitors))
            {
                monitor.Stop();
                Logger.LogInformation("Stopped {Monitor}", monitor.GetType().Name);
            }
        }
    }
}
