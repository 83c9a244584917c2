using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils
{
    /// <summary>File path helpers for paths built from templates (alert actions).</summary>
    public static class PathUtils
    {
        // Characters no file name may hold here or on Windows (files are moved between both).
        private static readonly char[] InvalidFileNameChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

        /// <summary>
        /// The path with the characters a file name cannot hold replaced by '_' in its file name, the extension
        /// (without dot) added when the name does not already end with it, and made absolute (against the current
        /// directory) when fullPath is set.
        /// </summary>
        public static string SanitizeFilePath(string path, string extension, bool fullPath)
        {
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string name = RemoveAspect(Path.GetFileName(path));
            if (extension != null && !string.Equals(Path.GetExtension(name), "." + extension, StringComparison.OrdinalIgnoreCase))
                name += "." + extension;
            string result = Path.Combine(directory, name);
            return fullPath ? Path.GetFullPath(result) : result;
        }

        /// <summary>The text with the characters a file name cannot hold replaced by '_' (for values put into a path).</summary>
        public static string RemoveAspect(this string value)
        {
            var result = new StringBuilder(value.Length);
            foreach (char c in value)
                result.Append(Array.IndexOf(InvalidFileNameChars, c) >= 0 ? '_' : c);
            return result.ToString();
        }
    }
}
