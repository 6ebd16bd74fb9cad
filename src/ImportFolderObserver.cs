/*
 * Polls the subfolders of the mailbox Import folder for uploaded archives named *.tmp and hands
 * each one to the import processor without waiting for it. ImportProcessor claims an archive by
 * renaming it from .tmp to _tmp, so claimed files drop out of the *.tmp scan. Start first renames
 * any leftover *_tmp files back to .tmp, which lets interrupted imports be picked up again. It
 * then starts a background thread that loops until it is aborted. Stop aborts every thread that
 * Start created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class ImportFolderObserver : IMonitor
    {
        private static readonly ILogger logger = Utils.Common.AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IImportProcessor importProcessor;
        private readonly IMailBox mailBox;

        /// <summary>
        /// Start adds one thread per call, and Stop walks all of them.
        /// </summary>
        private readonly IList<Thread> threads;

        public ImportFolderObserver(IImportProcessor importProcessor, IMailBox mailBox)
        {
            this.importProcessor = importProcessor;
            this.mailBox = mailBox;
            threads = new List<Thread>();
        }

        public void Start()
        {
            var filepath = mailBox.Import;

            //Change underScore to Dot
            foreach (var directory in Directory.GetDirectories(mailBox.Import))
            {
                // A rename failure is logged and the remaining files are still restored.
                foreach (var file in Directory.GetFiles(directory, "*_tmp"))
                {
                    try
                    {
                        string restoredFile = file.Replace("_tmp", ".tmp");
                        File.Move(file, restoredFile);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error trying to rename File '{file}'", file);
                    }
                }
            }

            logger.LogDebug("Initializing Watching '{ImportPath}'", filepath);
            // As a background thread it does not keep the process alive on shutdown.
            var thread = new Thread(Watch)
            {
                Name = "WatchImportFolder",
                IsBackground = true
            };
            thread.Start();
            threads.Add(thread);
            logger.LogDebug("Finished Watching Path '{ImportPath}'", filepath);
        }

        public void Stop()
        {
            foreach (Thread thread in threads)
            {
                // Abort raises ThreadAbortException inside Watch, which ends its loop.
                if (thread is { IsAlive: true })
                    thread.Abort();
            }
        }

        /// <summary>
        /// Waits one second after each dispatched file and five seconds after each full pass. Any
        /// error other than an abort is logged, and the next pass still runs.
        /// </summary>
        private void Watch()
        {
            while (true)
            {
                try
                {
                    foreach (var directory in Directory.GetDirectories(mailBox.Import))
                    {
                        foreach (var file in Directory.GetFiles(directory, "*.tmp"))
                        {
                            try
                            {
                                Process(file);
                                // Process returns before the import has run, so this message means
                                // the file was dispatched, not finished.
                                logger.LogDebug("Process Email '{file}'", file);
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, "Error trying to process file '{file}'", file);
                            }

                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (ThreadAbortException ex)
                {
                    logger.LogWarning(ex, "ImportFolderServer Observle has been Exiting...");
                    // ResetAbort cancels the automatic rethrow of the abort, so the break can
                    // leave the loop normally.
                    Thread.ResetAbort();
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error trying to watch directory");
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Returns at once; the work runs on a thread-pool thread, and EndInvoke in Callback
        /// rethrows any exception there, where it is logged.
        /// </summary>
        public void Process(string file)
        {
            var operation = new ImportDlg(importProcessor.ProcessEmail);
            operation.BeginInvoke(file, Callback, operation);
        }

        public delegate void ImportDlg(string file);
        /// <summary>
        /// The delegate is recovered from AsyncState, where Process stored it.
        /// </summary>
        private static void Callback(IAsyncResult ar)
        {
            try
            {
                ((ImportDlg)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error trying to import file");
            }
        }
    }
}
