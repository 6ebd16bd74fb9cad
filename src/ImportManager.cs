/*
 * A process-wide registry of running imports keyed by user id, which also serves as the cancel
 * flag. ImportProcessor adds an entry before extracting, checks it before each email and removes
 * it at the end. Importer.Cancel removes it early. Each user holds at most one entry, so a second
 * add overwrites the stored path.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class ImportManager
    {
        #region Singleton

        /// <summary>
        /// Created lazily. The lock makes concurrent first reads of Instance share one object.
        /// </summary>
        private static ImportManager instance;
        private static readonly object syncLock = new object();
        private readonly IDictionary<Guid, string> imports;
        private readonly ReaderWriterLock rwLock;
        private readonly TimeSpan lockTimeout;

        private ImportManager()
        {
            imports = new Dictionary<Guid, string>();
            rwLock = new ReaderWriterLock();
            // This one-minute timeout applies to every lock request. On timeout, ReaderWriterLock
            // throws ApplicationException before the try block is entered, so no release is
            // attempted.
            lockTimeout = new TimeSpan(0, 1, 0);
        }

        public static ImportManager Instance
        {
            get
            {
                lock (syncLock)
                {
                    if (instance == null)
                        instance = new ImportManager();
                }

                return instance;
            }
        }

        #endregion


        public void AddTask(Guid userId, string path)
        {
            rwLock.AcquireWriterLock(lockTimeout);
            try
            {
                imports[userId] = path;
            }
            finally
            {
                rwLock.ReleaseWriterLock();
            }
        }

        public void RemoveTask(Guid userId)
        {
            rwLock.AcquireWriterLock(lockTimeout);
            try
            {
                // Removing a missing user is a no-op, so a cancel followed by the normal end of an
                // import does no harm.
                imports.Remove(userId);
            }
            finally
            {
                rwLock.ReleaseWriterLock();
            }
        }

        public bool CheckTask(Guid userId)
        {
            rwLock.AcquireReaderLock(lockTimeout);
            try
            {
                // A reader lock lets concurrent checks run together, and they are excluded only
                // while a write is in progress.
                return imports.ContainsKey(userId);
            }
            finally
            {
                rwLock.ReleaseReaderLock();
            }
        }
    }
}
