// Replaces the cluster's PELDEBEX.Utils.Zip service (System.IO.Compression) and the
// PELDEBEX.Utils.Common progress record it reports.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Utils.Common
{
    public enum AsyncRequestStatus
    {
        Uploading,
        Queuing,
        Processing,
        Complete
    }

    public class AsyncRequestProgress
    {
        public AsyncRequestStatus Status { get; set; }
        public int Total { get; set; }
        public int Current { get; set; }
    }
}

namespace PELDEBEX.Utils.Zip
{
    public interface IZipService
    {
        void ExtractToDirectory(string archiveFile, string destinationDir);
    }

    public class ZipService : IZipService
    {
        public void ExtractToDirectory(string archiveFile, string destinationDir)
        {
            ExtractToDirectory(archiveFile, destinationDir, null);
        }

        /// <summary>
        /// Extracts every entry of the zip archive (recognised by content, whatever its extension) into
        /// <paramref name="destinationDir"/>, creating it when missing. Reports Processing with
        /// Total/Current after each file, then Complete. Throws on a bad archive.
        /// </summary>
        public void ExtractToDirectory(string archiveFile, string destinationDir, IProgress<AsyncRequestProgress> progress)
        {
            using (var archive = ZipFile.OpenRead(archiveFile))
            {
                // Created once the archive has opened, as the framework's extract does: a bad zip leaves no folder.
                Directory.CreateDirectory(destinationDir);
                var entries = archive.Entries.Where(e => !e.FullName.EndsWith("/") && !e.FullName.EndsWith("\\")).ToList();
                for (int i = 0; i < entries.Count; i++)
                {
                    var target = Path.Combine(destinationDir, entries[i].FullName.Replace('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entries[i].ExtractToFile(target, true);
                    progress?.Report(new AsyncRequestProgress { Status = AsyncRequestStatus.Processing, Total = entries.Count, Current = i + 1 });
                }
                progress?.Report(new AsyncRequestProgress { Status = AsyncRequestStatus.Complete, Total = entries.Count, Current = entries.Count });
            }
        }
    }
}
