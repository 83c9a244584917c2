using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Seldevel.Utils
{
    /// <summary>
    /// Durations as people write them. Display: "10 minutes, 5 seconds", "1 day, 2 hours", "2.5 seconds".
    /// Parse: the display form (also "1h 30m", "90 sec", "1 minute and 5 seconds"), a clock form
    /// "[d.]h:mm:ss[.ff]" / "m:ss" / "d:h:m:s" (the last field is seconds), or a plain number of seconds.
    /// Numbers use '.' as the decimal point.
    /// </summary>
    public static class TimeSpanParser
    {
        private static readonly Regex UnitForm = new Regex(
            @"^(?:\s*(?<number>\d+(?:\.\d*)?|\.\d+)\s*(?<unit>[a-z]+)\s*(?:,|\band\b)?)+\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Converts a time string such as 1:10:23.22 or "10 minutes, 5 seconds" into a TimeSpan.</summary>
        public static TimeSpan TimeSpanFromString(string timeString)
        {
            if (string.IsNullOrWhiteSpace(timeString))
                throw new FormatException("Empty time string.");
            string text = timeString.Trim();
            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            if (negative)
                text = text.Substring(1).Trim();

            double seconds;
            if (text.IndexOf(':') >= 0)
                seconds = ClockSeconds(text, timeString);
            else if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds))
                seconds = UnitSeconds(text, timeString);

            TimeSpan result = TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
            return negative ? result.Negate() : result;
        }

        /// <summary>Converts a TimeSpan into a user-presentable string, for example: 10 minutes, 5 seconds.</summary>
        public static string TimeSpanToDisplay(TimeSpan timeSpan)
        {
            return ToDisplayString(timeSpan);
        }

        /// <summary>A number of seconds as a user-presentable string.</summary>
        public static string SecondsToDisplay(double seconds)
        {
            return ToDisplayString(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// Days, hours, minutes and seconds that are not zero, largest first ("1 day, 2 hours"); seconds keep up
        /// to three decimals; a zero span is "0 seconds".
        /// </summary>
        public static string ToDisplayString(TimeSpan timeSpan)
        {
            if (timeSpan < TimeSpan.Zero)
                return "-" + ToDisplayString(timeSpan.Negate());
            var parts = new List<string>();
            AddPart(parts, timeSpan.Days, "day");
            AddPart(parts, timeSpan.Hours, "hour");
            AddPart(parts, timeSpan.Minutes, "minute");
            double seconds = Math.Round(timeSpan.Seconds + (timeSpan.Ticks % TimeSpan.TicksPerSecond) / (double)TimeSpan.TicksPerSecond, 3);
            if (seconds != 0 || parts.Count == 0)
                parts.Add(Part(seconds, "second"));
            return string.Join(", ", parts);
        }

        private static void AddPart(List<string> parts, int count, string unit)
        {
            if (count != 0)
                parts.Add(Part(count, unit));
        }

        private static string Part(double count, string unit)
        {
            return count.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + (count == 1 ? string.Empty : "s");
        }

        private static double ClockSeconds(string text, string original)
        {
            var fields = new List<string>(text.Split(':'));
            if (fields.Count == 3 && fields[0].IndexOf('.') >= 0)
            {
                // d.hh:mm:ss
                string[] dayHour = fields[0].Split('.');
                if (dayHour.Length != 2)
                    throw new FormatException("Invalid time string: " + original);
                fields[0] = dayHour[1];
                fields.Insert(0, dayHour[0]);
            }
            if (fields.Count > 4)
                throw new FormatException("Invalid time string: " + original);

            double[] unitSeconds = { 1, 60, 3600, 86400 };
            double seconds = 0;
            for (int i = 0; i < fields.Count; i++)
            {
                string field = fields[fields.Count - 1 - i].Trim();
                NumberStyles style = i == 0 ? NumberStyles.AllowDecimalPoint : NumberStyles.None;
                double value;
                if (!double.TryParse(field, style, CultureInfo.InvariantCulture, out value))
                    throw new FormatException("Invalid time string: " + original);
                seconds += value * unitSeconds[i];
            }
            return seconds;
        }

        private static double UnitSeconds(string text, string original)
        {
            Match match = UnitForm.Match(text);
            if (!match.Success)
                throw new FormatException("Invalid time string: " + original);
            CaptureCollection numbers = match.Groups["number"].Captures;
            CaptureCollection units = match.Groups["unit"].Captures;
            double seconds = 0;
            for (int i = 0; i < numbers.Count; i++)
            {
                double value = double.Parse(numbers[i].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                seconds += value * UnitLength(units[i].Value.ToLowerInvariant(), original);
            }
            return seconds;
        }

        private static double UnitLength(string unit, string original)
        {
            switch (unit)
            {
                case "w": case "wk": case "wks": case "week": case "weeks":
                    return 7 * 86400;
                case "d": case "day": case "days":
                    return 86400;
                case "h": case "hr": case "hrs": case "hour": case "hours":
                    return 3600;
                case "m": case "min": case "mins": case "minute": case "minutes":
                    return 60;
                case "s": case "sec": case "secs": case "second": case "seconds":
                    return 1;
                case "ms": case "msec": case "msecs": case "millisecond": case "milliseconds":
                    return 0.001;
                default:
                    throw new FormatException("Invalid time unit '" + unit + "' in: " + original);
            }
        }
    }
}
