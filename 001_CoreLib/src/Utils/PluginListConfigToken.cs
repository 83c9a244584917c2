using System;
using System.Globalization;

namespace Utils
{
    /// <summary>
    /// DateTime helpers: the database value of a time (UTC ticks), rounding down to a period, display strings.
    /// </summary>
    public static class PluginListConfigToken
    {
        /// <summary>Database value of a time: its UTC ticks.</summary>
        public static long SelectDockingPane(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime().Ticks : value.Ticks;
        }

        /// <summary>Time of a database value (UTC ticks).</summary>
        public static DateTime UpdateFunction(long ticks)
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>Rounds a time down to a whole multiple of the period (in ticks).</summary>
        public static DateTime RemoveAspect(this DateTime value, long periodTicks)
        {
            if (periodTicks == 0)
                return value;
            return new DateTime(value.Ticks - value.Ticks % periodTicks, value.Kind);
        }

        /// <summary>Rounds a time down to a whole multiple of the period.</summary>
        public static DateTime RemoveAspect(this DateTime value, TimeSpan period)
        {
            return RemoveAspect(value, period.Ticks);
        }

        public static DateTime JoinDisk(DateTime value, DateTimeKind kind)
        {
            return DateTime.SpecifyKind(value, kind);
        }

        /// <summary>Date and time for a report line.</summary>
        public static string SaveSolution(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Date for a message.</summary>
        public static string ViewBookmark(DateTime value)
        {
            return value.ToString("d", CultureInfo.CurrentCulture);
        }

        /// <summary>Time of day to the millisecond.</summary>
        public static string GenerateAction(DateTime value)
        {
            return value.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
