/*
 * Routes files that land in the mailbox's Client folder to the Outgoing, Sync, Incoming or Import
 * folders by name suffix, and chooses where an uploaded file is first written. GetFilename puts an
 * import archive into a fresh GUID-named subfolder of Client and any other file directly in
 * Client. Save then tells the two apart by whether the file's parent or grandparent directory is
 * Client. The shared MailBox supplies every folder both methods use.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Common.Properties;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class EmailGatewayStorageManager : IFileStorageManager
    {
        /// <summary>
        /// Supplies the Client folder that both methods test against, and every destination folder.
        /// </summary>
        private readonly IMailBox _mailBox;

        public EmailGatewayStorageManager(IMailBox mailBox)
        {
            _mailBox = mailBox;
        }

        public Guid Save(string fileName, TransferFileInfo transferFileInfo)
        {
            // Directory names compare case-insensitively. Suffixes are tested in order: a name
            // ending in .received.eml fails the outgoing test and, not being .zip, goes to
            // Incoming, as does a .part.tmp file.
            if (string.Compare(Path.GetDirectoryName(fileName), _mailBox.Client, StringComparison.OrdinalIgnoreCase) ==
                0)
            {
                string destFolder;
                if (fileName.EndsWith(GatewayStrings.OutgoingFileSuffix, StringComparison.InvariantCultureIgnoreCase) &&
                    !fileName.EndsWith(GatewayStrings.OutgoingExcludedSuffix,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    destFolder = _mailBox.Outgoing;
                }
                else
                {
                    if (fileName.EndsWith(GatewayStrings.SyncFileSuffix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        destFolder = _mailBox.Sync;
                    }
                    else
                    {
                        destFolder = _mailBox.Incoming;
                    }
                }

                // Only the bare file name is kept, so if a file of that name already exists in the
                // destination, File.Move throws.
                var destPath = Path.Combine(destFolder, Path.GetFileName(fileName));
                File.Move(fileName, destPath);
            }

            // Matches files one level below Client, inside a temp folder made by GetFilename. For
            // a file directly in Client the grandparent is Client's parent, so at most one of the
            // two branches applies.
            if (string.Compare(Path.GetDirectoryName(Path.GetDirectoryName(fileName)), _mailBox.Client,
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (fileName.EndsWith(GatewayStrings.ArchiveFileSuffix, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The temp folder's name becomes the project folder under Import, e.g.
                    // Client\<guid>\x.tmp moves to Import\<guid>\x.tmp.
                    var projectFolder = Path.Combine(_mailBox.Import, Path.GetFileName(Path.GetDirectoryName(fileName)));
                    var destPath = Path.Combine(projectFolder, Path.GetFileName(fileName));

                    if (!Directory.Exists(projectFolder))
                    {
                        Directory.CreateDirectory(projectFolder);
                    }

                    File.Move(fileName, destPath);

                    // Clean up the temp folder which received the archive
                    Disk.SafeDeleteDirectory(Path.GetDirectoryName(fileName));
                }

                // Save returns Guid.Empty on every path; moving the file is its whole effect.
                return Guid.Empty;
            }

            return Guid.Empty;
        }

        public string SaveTempFile(string fileName)
        {
            return null;
        }

        public Guid Copy(Guid binaryFileId, TransferFileInfo transferFileInfo)
        {
            return Guid.Empty;
        }

        public void Copy(Guid srcBinaryFileId, Guid destBinaryFileId)
        {
        }

        public string GetFilename(Guid binaryFileId)
        {
            return null;
        }

        /// <summary>
        ///     Return a file name for saving a binary
        /// </summary>
        /// <param name="transferFileInfo">Information of the transfered file</param>
        /// <returns>File name with full path</returns>
        public string GetFilename(TransferFileInfo transferFileInfo)
        {
            string destFolder;
            // Uses the same suffix pair as GatewayStrings: a.tmp gets Client\<new GUID>\a.tmp,
            // while a.part.tmp and any other name get Client\name, which Save's first branch later
            // routes.
            if (transferFileInfo.LocalFilePath.EndsWith(GatewayStrings.ArchiveFileSuffix,
                    StringComparison.OrdinalIgnoreCase) &&
                !transferFileInfo.LocalFilePath.EndsWith(GatewayStrings.ArchiveExcludedSuffix,
                    StringComparison.OrdinalIgnoreCase))
            {
                // this is archive file, create a temp folder for it
                destFolder = Path.Combine(_mailBox.Client, Guid.NewGuid().ToString());
            }
            else
            {
                destFolder = _mailBox.Client;
            }

            return Path.Combine(destFolder, Path.GetFileName(transferFileInfo.LocalFilePath));
        }

        public Guid Duplicate(Guid binaryFileId)
        {
            return Guid.Empty;
        }

        public string GetDepotPath()
        {
            return null;
        }
    }
}
