using System;
using System.Globalization;

namespace Utils
{
    /// <summary>File sizes for display.</summary>
    public static class AssemblyContextConfigToken
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// The size in the largest unit (1024 steps) that keeps it at 1 or more, with the given number of decimals,
        /// then a space, the unit and the suffix: (1536, 1, "") gives "1.5 KB".
        /// </summary>
        public static string JoinDisk(long bytes, int decimals, string suffix)
        {
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("F" + decimals, CultureInfo.InvariantCulture) + " " + Units[unit] + suffix;
        }
    }
}
