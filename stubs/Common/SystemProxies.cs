// Replaces the cluster's PELDEBEX.Utils.Common wrappers of file, directory, Guid and clock calls
// (interfaces so that tests can substitute them).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELDEBEX.Utils.Common
{
    public interface IFileIO
    {
        bool Exists(string path);
        void SafeDelete(string path);
        string[] GetFiles(string path, string searchPattern);
        void SafeMove(string source, string destination);
    }

    public class FileIO : IFileIO
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public void SafeDelete(string path)
        {
            Disk.SafeDelete(path);
        }

        /// <summary>Files of <paramref name="path"/> (not recursive) whose names match the wildcard
        /// pattern without regard to case, as on Windows.</summary>
        public string[] GetFiles(string path, string searchPattern)
        {
            var regex = new Regex("^" + Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return Directory.GetFiles(path).Where(f => regex.IsMatch(Path.GetFileName(f))).ToArray();
        }

        /// <summary>Moves the file, replacing an existing destination; does nothing when the source is missing.</summary>
        public void SafeMove(string source, string destination)
        {
            if (!File.Exists(source))
            {
                return;
            }
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
            File.Move(source, destination);
        }
    }

    public interface IDirectory
    {
        bool Exists(string path);
        void CreateDirectory(string path);
    }

    public class DirectoryProxy : IDirectory
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }

    public interface IGuid
    {
        Guid NewGuid();
    }

    public class GuidProxy : IGuid
    {
        public Guid NewGuid()
        {
            return Guid.NewGuid();
        }
    }

    public interface IDateTime
    {
        DateTime UtcNow { get; }
    }

    public class DateTimeProxy : IDateTime
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
