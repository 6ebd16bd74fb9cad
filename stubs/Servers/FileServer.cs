// Stands in for the cluster's binary file server and its delegates (PELDEBEX.ServerCluster.BinaryFile.Delegate)
// and defines the storage contract the gateway implements (PELDEBEX.ServerCluster.Email.Gateway.Interface).
// The server copies each upload to where its storage manager says (the sender deletes its own temp files), and
// Download hands out a temp copy. FileDepotStorageManager is the cluster's depot: files under new Guid names.
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway.Interface
{
    public interface IFileStorageManager
    {
        /// <summary>Takes in a file already placed at <paramref name="fileName"/>; returns its id.</summary>
        Guid Save(string fileName, BinaryFile.Delegate.TransferFileInfo transferFileInfo);

        string GetFilename(Guid binaryFileId);

        /// <summary>Where an upload must be placed before Save.</summary>
        string GetFilename(BinaryFile.Delegate.TransferFileInfo transferFileInfo);
    }
}

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public enum BinaryFileUploadType
    {
        SaveAndDelete,
        PreviewFile,
        EmailTempFile
    }

    public class TransferFileInfo
    {
        public TransferFileInfo(string localFilePath, string displayName, Object.Entity owner, BinaryFileUploadType type)
        {
            LocalFilePath = localFilePath;
            DisplayName = displayName;
            Owner = owner;
            UploadType = type;
        }

        public string LocalFilePath { get; }
        public string DisplayName { get; }
        public Object.Entity Owner { get; }
        public BinaryFileUploadType UploadType { get; }
    }

    public interface IFileTransferServer
    {
        Guid UploadFile(TransferFileInfo transferFileInfo, string category);
    }

    public interface IFileServerDelegate
    {
        /// <summary>Returns the path of a new temp copy of the stored file; the caller owns it.</summary>
        string Download(Guid binaryFileId);
    }

    public interface ILocalFileTransferClient
    {
        Guid UploadFile(TransferFileInfo transferFileInfo);
    }

    public class FileTransferClient : ILocalFileTransferClient
    {
        private readonly IFileTransferServer _server;
        private readonly string _category;

        public FileTransferClient(IFileTransferServer server, string category)
        {
            _server = server;
            _category = category;
        }

        public Guid UploadFile(TransferFileInfo transferFileInfo)
        {
            return _server.UploadFile(transferFileInfo, _category);
        }
    }

    public class FileTransferServer : IFileTransferServer, IFileServerDelegate
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(FileTransferServer));
        private readonly IFileStorageManager _storage;

        public FileTransferServer(IFileStorageManager storage)
        {
            _storage = storage;
        }

        public Guid UploadFile(TransferFileInfo transferFileInfo, string category)
        {
            var destination = _storage.GetFilename(transferFileInfo);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(transferFileInfo.LocalFilePath, destination, true);
            var id = _storage.Save(destination, transferFileInfo);
            Logger.LogDebug("Uploaded {File} ({Category}, {Type}) to {Destination} as {Id}", transferFileInfo.LocalFilePath,
                category, transferFileInfo.UploadType, destination, id);
            return id;
        }

        public string Download(Guid binaryFileId)
        {
            var source = _storage.GetFilename(binaryFileId);
            var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(source));
            File.Copy(source, copy);
            return copy;
        }
    }

    /// <summary>
    /// Keeps files flat in the depot folder, each named by its id plus the uploaded file's extension.
    /// </summary>
    public class FileDepotStorageManager : IFileStorageManager
    {
        private readonly string _folder;

        public FileDepotStorageManager(string depotFolder)
        {
            _folder = Path.GetFullPath(depotFolder);
        }

        public string GetFilename(TransferFileInfo transferFileInfo)
        {
            return Path.Combine(_folder, Guid.NewGuid().ToString("D") + Path.GetExtension(transferFileInfo.LocalFilePath));
        }

        /// <summary>The id is the name GetFilename gave the file.</summary>
        public Guid Save(string fileName, TransferFileInfo transferFileInfo)
        {
            return Guid.ParseExact(Path.GetFileName(fileName).Substring(0, 36), "D");
        }

        public string GetFilename(Guid binaryFileId)
        {
            return Directory.Exists(_folder)
                ? Directory.GetFiles(_folder, binaryFileId.ToString("D") + "*").FirstOrDefault()
                : null;
        }
    }
}
