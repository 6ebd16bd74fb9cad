// Replaces the cluster's PELDEBEX.Utils.Common Disk helper: temp folders and forgiving deletes.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class Disk
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Disk));
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "EmailGateway");

        /// <summary>The one shared temp folder (created when missing), without a trailing separator.</summary>
        public static string GetTempFolder()
        {
            var folder = Path.Combine(Root, "Shared");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A new unique folder path under the temp root per call; the caller creates it.</summary>
        public static string GetTempFolder(string subFolder)
        {
            return Path.Combine(Root, subFolder, Guid.NewGuid().ToString("N"));
        }

        /// <summary>A new unique file path in the existing temp folder <paramref name="subFolder"/>.</summary>
        public static string GetTempFileNameWithFullPath(string subFolder, string extension)
        {
            var folder = Path.Combine(Root, subFolder);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
        }

        public static void SafeDelete(string path)
        {
            Try(() => { if (File.Exists(path)) File.Delete(path); }, path);
        }

        public static void SafeDeleteDirectory(string path)
        {
            Try(() => { if (Directory.Exists(path)) Directory.Delete(path, true); }, path);
        }

        /// <summary>Deletes every file and subfolder of <paramref name="path"/>, and the folder itself when
        /// <paramref name="deleteFolder"/> is true. Never throws; failures are logged.</summary>
        public static void DeleteAllFiles(string path, bool deleteFolder)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(path))
            {
                SafeDelete(file);
            }
            foreach (var dir in Directory.GetDirectories(path))
            {
                SafeDeleteDirectory(dir);
            }
            if (deleteFolder)
            {
                SafeDeleteDirectory(path);
            }
        }

        /// <summary>All files under <paramref name="path"/>, subfolders included, in ordinal order.</summary>
        public static IList<string> GetFiles(string path)
        {
            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            return new List<string>(files);
        }

        private static void Try(Action action, string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Could not delete {Path}", path);
            }
        }
    }
}
