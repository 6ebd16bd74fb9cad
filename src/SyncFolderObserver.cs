namespace PELDEBEX.ServerCluster.Email.Gateway
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Microsoft.Extensions.Logging;
    using PELDEBEX.Utils.Common;
    using PELDEBEX.Utils.Zip;

    /// <summary>
    /// Monitor for incoming mail folder.
    /// </summary>
    public class SyncFolderObserver : IMonitor
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Instance of mail box.
        /// </summary>
        private readonly IMailBox mailBox;

        /// <summary>
        /// Created in the constructor rather than injected.
        /// </summary>
        private readonly IZipService zipper;

        /// <summary>
        /// Task method.
        /// </summary>
        private Thread task;

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncFolderObserver"/> class.
        /// </summary>
        ///
        /// <param name="mailBox">
        /// The mail box.
        /// </param>
        public SyncFolderObserver(IMailBox mailBox)
        {
            this.mailBox = mailBox;
            this.zipper = new ZipService();
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            var syncFolder = this.mailBox.Sync;
            Logger.LogDebug($"Checking whether directory exists: {syncFolder}");
            if (!Directory.Exists(syncFolder))
            {
                Directory.CreateDirectory(syncFolder);
            }

            this.task = new Thread(this.Run) { Name = "sync folder observer", IsBackground = true };
            this.task.Start();

            Logger.LogDebug($"Started task to monitor incoming folder: {syncFolder}");
        }

        /// <summary>
        /// Aborts the FolderObserver thread and stops it all together.
        /// </summary>
        public void Stop()
        {
            if (this.task != null && this.task.IsAlive)
            {
                this.task.Abort();
            }
        }

        /// <summary>
        /// Unpacks each zip found in the sync folder into the incoming folder, where FolderObserver
        /// then picks up the emails. A zip that fails is moved to the Invalid folder. The folder is
        /// scanned every 20 seconds.
        /// </summary>
        private void Run()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        string[] files = Directory.GetFiles(this.mailBox.Sync, "*.zip");

                        foreach (string file in files)
                        {
                            try
                            {
                                // Each archive gets its own uniquely named subfolder, so entries
                                // from different zips cannot collide while they are being
                                // extracted.
                                string tempDir = Path.Combine(this.mailBox.Sync, Guid.NewGuid().ToString());
                                try
                                {
                                    // Only the top-level files of the temp folder are moved.
                                    // Directory.Delete without the recursive flag throws if
                                    // anything is left in it, for example a subfolder in the
                                    // archive, and the zip then goes to Invalid.
                                    this.zipper.ExtractToDirectory(file, tempDir);
                                    string[] zipfiles = Directory.GetFiles(tempDir);
                                    foreach (string zipFile in zipfiles)
                                    {
                                        // File.Move throws if a file with the same name already
                                        // exists in the incoming folder. That also sends the zip
                                        // to Invalid, even though some of its files may already
                                        // have been moved.
                                        File.Move(zipFile, Path.Combine(this.mailBox.Incoming, Path.GetFileName(zipFile)));
                                    }

                                    Directory.Delete(tempDir);
                                    Disk.SafeDelete(file);
                                    Logger.LogDebug($"Extracted {file}");
                                }
                                catch (Exception) when ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                                {
                                    // Runs for any failure in extract, move or cleanup, but not
                                    // for an abort from Stop(). The temp folder is removed. If this
                                    // move throws, its exception replaces the original one, and
                                    // the zip stays in the sync folder to be retried on the next
                                    // scan.
                                    Disk.DeleteAllFiles(tempDir, true);
                                    File.Move(file, Path.Combine(this.mailBox.Invalid, Path.GetFileName(file)));

                                    // rethrow exception to log below
                                    throw;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError(ex, "Failed while unzipping file from sync folder");
                            }

                            // A short pause between archives so a large batch does not hog the
                            // disk.
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Failed while fetching files from sync folder");
                    }

                    // Sleep 20 seconds before we check for more files to process
                    Thread.Sleep(20000);
                }
            }
            catch (Exception ex)
            {
                // Rethrowing ends the thread. An abort from Stop() is also logged here as an
                // error.
                Logger.LogError(ex, "Unhandled exception on sync observer");
                throw;
            }
        }
    }
}
