namespace PELDEBEX.ServerCluster.Email.Gateway
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Microsoft.Extensions.Logging;
    using PELDEBEX.Utils.Common;

    /// <summary>
    /// Monitor for incoming mail folder.
    /// </summary>
    public class FolderObserver : IMonitor
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Monitor interval.
        /// </summary>
        private readonly TimeSpan interval;

        /// <summary>
        /// Email processor manager.
        /// </summary>
        private readonly IEmailProcessorManager emailProcessorManager;

        /// <summary>
        /// Instance of mail box.
        /// </summary>
        private readonly IMailBox mailBox;

        /// <summary>
        /// Task method.
        /// </summary>
        private Thread task;

        /// <summary>
        /// Initializes a new instance of the <see cref="FolderObserver"/> class.
        /// </summary>
        ///
        /// <param name="emailProcessorManager">
        /// The email processor manager.
        /// </param>
        /// <param name="mailBox">
        /// The mail box.
        /// </param>
        public FolderObserver(IEmailProcessorManager emailProcessorManager, IMailBox mailBox)
        {
            // Pause used after a transient DAO or database failure and when the incoming folder
            // was empty, so a failing dependency or an idle folder is polled once per second
            // instead of in a tight loop.
            this.interval = TimeSpan.FromSeconds(1d);
            this.mailBox = mailBox;
            this.emailProcessorManager = emailProcessorManager;
        }

        /// <summary>
        /// Polling loop run on the background thread. Each file is handled on its own, so one bad
        /// file never stops the rest of the batch. Invalid mail goes to the Invalid folder,
        /// unexpected failures go to the Exception folder, and transient DAO or database failures
        /// leave the file where it is so the next scan retries it. A failure while Stop() aborts
        /// the thread is no fault of the file, which stays for the next start.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                try
                {
                    // The file list is read once per pass. Files that arrive while the pass is
                    // running are picked up on the next scan.
                    var files = Directory.GetFiles(this.mailBox.Incoming, "*.eml");
                    var stopwatch = Stopwatch.StartNew();
                    foreach (var file in files)
                    {
                        try
                        {
                            using (new MeasureExecutionTime("Process incoming email"))
                            {
                                // Resets the event source header to an empty Guid before each
                                // file, so a value left over from the previous file does not carry
                                // into this one.
                                ContextHeader.AddHeader(ContextUtils.EVENT_SOURCE_TYPE, Guid.Empty);
                                this.emailProcessorManager.ProcessEmail(file);
                            }

                            Logger.LogDebug("Done processing email file from incoming folder: {file}", file);

                            // There are an unknown number of files in the directory we are monitoring.
                            // Allow this thread to sleep from time to time to ensure resources are freed.
                            if (stopwatch.Elapsed > TimeSpan.FromSeconds(2d))
                            {
                                Thread.Sleep(TimeSpan.FromMilliseconds(200d));
                                stopwatch.Reset();
                                stopwatch.Start();
                            }
                        }
                        catch (InvalidEmailException ex) when ((Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) == 0)
                        {
                            Logger.LogError(ex, "Failed to process email file from incoming folder");
                            try
                            {
                                var dest = Path.Combine(this.mailBox.Invalid, Path.GetFileName(file));
                                Logger.LogDebug("Processing emails file from incoming folder rejected: {file}", file);
                                Logger.LogDebug("Moving invalid email file to: {dest}", dest);
                                MoveOrOverWrite(file, dest);
                            }
                            catch (Exception ex2)
                            {
                                Logger.LogError(ex2, "Move failed");
                            }
                        }
                        catch (DepotEmailException ex)
                        {
                            Logger.LogError(ex, "DepotEmailException for the file: {file}", file);
                            Thread.Sleep(this.interval);
                        }
                        catch (DatabaseException ex)
                        {
                            Logger.LogError(ex, "DatabaseException for the file: {file}", file);
                            Thread.Sleep(this.interval);
                        }
                        catch (Exception ex) when ((Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) == 0)
                        {
                            Logger.LogError(ex, "Failed to process email file from incoming folder");
                            try
                            {
                                var dest = Path.Combine(this.mailBox.Exception, Path.GetFileName(file));
                                Logger.LogDebug("Processing emails file from incoming folder rejected: {file}", file);
                                Logger.LogDebug("Moving exception email file to: {file} -> {dest}", file, dest);
                                MoveOrOverWrite(file, dest);
                            }
                            catch (Exception ex2)
                            {
                                Logger.LogError(ex2, "Move failed");
                            }
                        }
                    }

                    // The loop sleeps only when nothing was found. While files keep arriving it
                    // rescans at once, relying only on the throttle inside the loop.
                    if (files.Length == 0)
                    {
                        Thread.Sleep(this.interval);
                    }
                }
                catch (ThreadAbortException ex)
                {
                    // Stop() aborts this thread. ResetAbort cancels the automatic rethrow so the
                    // loop can leave cleanly through the break.
                    Logger.LogWarning(ex, "Folder observer aborted");

                    // receiving a ThreadAbortException, the runtime will rethrow the exception at the
                    // end of the catch block unless the reference to the Thread object is available
                    // (for example, if a Thread object is kept in the current application domain)
                    // and ResetAbort is called from within the catch block
                    Thread.ResetAbort();
                    break;
                }
                catch (Exception ex)
                {
                    // A failure outside the per-file handling, such as the incoming folder being
                    // unreadable, is logged. The loop then waits and tries again rather than
                    // ending the thread.
                    Logger.LogError(ex, "Unhandled exception");
                    Thread.Sleep(this.interval);
                }
            }
        }
        /// <summary>
        /// If a file with the same name is already in the target folder, the source is deleted
        /// instead of moved. The earlier copy is kept and the new one is lost, so a repeat failure
        /// never throws on a name clash.
        /// </summary>
        private static void MoveOrOverWrite(string src, string dest)
        {
            if (File.Exists(dest))
            {
                File.Delete(src);
            }
            else
            {
                File.Move(src, dest);
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            var incomingFolder = this.mailBox.Incoming;
            Logger.LogDebug("Checking whether directory exists: {incomingFolder}", incomingFolder);
            if (!Directory.Exists(incomingFolder))
            {
                // The incoming folder has to exist before the first GetFiles call, or every pass
                // would fail and land in the outer catch.
                Directory.CreateDirectory(incomingFolder);
            }

            // Clear all things inside new email folder before start the observer
            Disk.DeleteAllFiles(this.mailBox.Client, false);

            // A background thread, so it never keeps the process alive at shutdown.
            this.task = new Thread(this.Run) { Name = "folder observer", IsBackground = true };
            this.task.Start();
            Logger.LogDebug("Started task to monitor incoming folder: {incomingFolder}", incomingFolder);
        }

        /// <summary>
        /// Aborts the FolderObserver thread and stops it all together.
        /// </summary>
        public void Stop()
        {
            if (this.task != null && this.task.IsAlive)
            {
                // Thread.Abort is available on .NET Framework. It raises ThreadAbortException in
                // Run, which the loop catches in order to exit.
                this.task.Abort();
            }
        }
    }
}
