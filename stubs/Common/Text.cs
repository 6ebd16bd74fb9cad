// Replaces the cluster's PELDEBEX.Utils.Common string, enum and phrase helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PELDEBEX.Utils.Common
{
    public static class StringUtils
    {
        /// <summary>Null-safe, invariant-culture, case-insensitive comparison.</summary>
        public static bool EqualsInvariant(string a, string b)
        {
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    public static class EquatableUtils
    {
        /// <summary>Enum.Parse by name (case-sensitive); throws on an unknown name.</summary>
        public static T ParseEnum<T>(string value) where T : struct
        {
            return ParseEnum<T>(value, false);
        }

        public static T ParseEnum<T>(string value, bool ignoreCase) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value, ignoreCase);
        }

        public static int GetObjectHashCode(object o)
        {
            return o?.GetHashCode() ?? 0;
        }
    }

    public static class Format
    {
        // Windows' invalid file-name characters plus those of the running platform.
        private static readonly HashSet<char> InvalidChars =
            new HashSet<char>("\"<>|:*?\\/".Concat(Path.GetInvalidFileNameChars()));

        /// <summary>
        /// The display file name (without extension) for a mail subject. With
        /// <paramref name="fileNameSafe"/> every character not allowed in a file name becomes '_'.
        /// A blank subject gives "No Subject". The size is not part of the name.
        /// </summary>
        public static string FormatSubject(string subject, long size, bool fileNameSafe)
        {
            var name = (subject ?? string.Empty).Trim();
            if (fileNameSafe)
            {
                var sb = new StringBuilder(name.Length);
                foreach (var c in name)
                {
                    sb.Append(InvalidChars.Contains(c) || char.IsControl(c) ? '_' : c);
                }
                name = sb.ToString().Trim().TrimEnd('.');
            }
            return name.Length == 0 ? "No Subject" : name;
        }
    }

    /// <summary>Phrase lookup (English only); an unknown key returns the key.</summary>
    public sealed class UtilsPhrase
    {
        public const string CreateEmail = "CreateEmail";

        private static readonly Dictionary<string, string> Phrases = new Dictionary<string, string>
        {
            { CreateEmail, "Failed to create the email." },
        };

        public static UtilsPhrase Instance { get; } = new UtilsPhrase();

        private UtilsPhrase()
        {
        }

        public string this[string key] => Phrases.TryGetValue(key, out var phrase) ? phrase : key;
    }
}
