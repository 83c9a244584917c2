/*
 * Works out where to put time labels along a horizontal axis of dockingWidth pixels that shows
 * session.ViewPeriod and ends at session.ViewRightTime. UpdateFunction picks a rounded tick
 * interval from the time-per-pixel scale and steps tick times from just before the left edge to
 * the right. For each tick it gets a label from settingStore.JoinDisk, whose factory calls Close.
 * It then hides labels that are too crowded or would overlap. RemoveAspect and OrderStub split
 * culture-formatted text into parts so that Close can measure each part and place the mark at the
 * separator.
 */
using System;
using System.Linq;
using System.Globalization;

namespace CoreLib
{
    /// <summary>
    /// One axis label: its text, its left X in pixels, where the tick mark falls inside it
    /// (MarkOffset), its full width, and whether it is drawn.
    /// </summary>
    public class OutlineDictionary
    {
        public string Label { get; set; }

        public double X { get; set; }

        public double MarkOffset { get; set; }

        public double Width { get; set; }

        public bool HasDate { get; set; }

        public bool IsShowing { get; set; }
    }
}
namespace CoreLib
{
    using System;
    using System.Globalization;


    public class ResourceQueue
    {
        private ImageScope settingStore = null;
        private readonly MethodQueue session;

        public ResourceQueue(MethodQueue session, ImageScope settingStore)
        {
            this.session = session;
            this.settingStore = settingStore;
        }

        private const float minLabelWidth = 8;

        /// <summary>
        /// Aims for about 40 pixels between marks and rounds up to the next fixed step. For
        /// example, one second per pixel (1e7 ticks) gives 40 seconds, which becomes 1 minute.
        /// Spans over 36 hours are rounded up to whole hours.
        /// </summary>
        private TimeSpan GetInterval(double ticksPerPixel)
        {
            var interval = TimeSpan.FromTicks((long)(
                ticksPerPixel * 40));
            if (interval.TotalSeconds <= 5) return TimeSpan.FromSeconds(5);
            if (interval.TotalSeconds <= 10) return TimeSpan.FromSeconds(10);
            if (interval.TotalSeconds <= 15) return TimeSpan.FromSeconds(15);
            if (interval.TotalMinutes <= 1) return TimeSpan.FromMinutes(1);
            if (interval.TotalMinutes <= 2) return TimeSpan.FromMinutes(2);
            if (interval.TotalMinutes <= 5) return TimeSpan.FromMinutes(5);
            if (interval.TotalMinutes <= 10) return TimeSpan.FromMinutes(10);
            if (interval.TotalMinutes <= 15) return TimeSpan.FromMinutes(15);
            if (interval.TotalMinutes <= 30) return TimeSpan.FromMinutes(30);
            if (interval.TotalMinutes <= 60) return TimeSpan.FromMinutes(60);
            if (interval.TotalHours <= 2) return TimeSpan.FromHours(2);
            if (interval.TotalHours <= 3) return TimeSpan.FromHours(3);
            if (interval.TotalHours <= 4) return TimeSpan.FromHours(4);
            if (interval.TotalHours <= 6) return TimeSpan.FromHours(6);
            if (interval.TotalHours <= 12) return TimeSpan.FromHours(12);
            if (interval.TotalHours <= 24) return TimeSpan.FromHours(24);
            if (interval.TotalHours <= 36) return TimeSpan.FromHours(36);
            return TimeSpan.FromHours(Math.Ceiling(interval.TotalHours));
        }

        /// <summary>
        /// Chosen once, on the first read, by formatting the current time in the UI culture, then
        /// cached in the static timeSep for every later call.
        /// </summary>
        private static string TimeSeperator
        {
            get
            {
                if (timeSep == null)
                    timeSep = DateTime.Now
                        .ToString(MenuItemInfo.JoinDisk(3370), CultureInfo.CurrentUICulture)
                        .Contains(MenuItemInfo.JoinDisk(3373))
                        ? MenuItemInfo.JoinDisk(3373) : MenuItemInfo.JoinDisk(717);
                return timeSep;
            }
        }

        /// <summary>
        /// Text in three pieces kept apart so each piece can be measured. The implicit string
        /// conversion calls ToString, so converting a null value throws.
        /// </summary>
        public class ActivityCollection
        {
            public string First { get; set; }
            public string Last { get; set; }
            public string Separator { get; set; }
            public override string ToString()
            {
                return First + Separator + Last;
            }

            public static implicit operator string(ActivityCollection value)
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Formats l with the culture's long or short time pattern after rewriting that pattern,
        /// lowercases it, and splits at the first TimeSeperator only. With no separator, all the
        /// text goes in First and the other parts are empty.
        /// </summary>
        public static ActivityCollection RemoveAspect(DateTime l, bool useLongTime)
        {
            string pattern;
            var ci = CultureInfo.CurrentCulture;
            if (useLongTime) pattern = ci.DateTimeFormat.LongTimePattern;
            else pattern = ci.DateTimeFormat.ShortTimePattern;

            // 不要なものを削除し、ちょっと調整
            pattern = pattern
                .Replace(MenuItemInfo.JoinDisk(3376), MenuItemInfo.JoinDisk(3381))
                .Replace(MenuItemInfo.JoinDisk(3384), MenuItemInfo.JoinDisk(3389))
                .Replace(MenuItemInfo.JoinDisk(3392), MenuItemInfo.JoinDisk(3370))
                .Replace(MenuItemInfo.JoinDisk(1708), "");

            var str = l.ToString(pattern, ci).ToLowerInvariant();
            var str2 = str.Split(new string[] { TimeSeperator }, 2, StringSplitOptions.None);
            if (str2.Length == 1)
            {
                return new ActivityCollection()
                {
                    First = str,
                    Last = string.Empty,
                    Separator = string.Empty
                };
            }
            else
            {
                return new ActivityCollection()
                {
                    First = str2[0],
                    Last = str2[1],
                    Separator = TimeSeperator
                };
            }
        }

        /// <summary>
        /// Short date in the current culture.
        /// </summary>
        public static string Allocate(DateTime date)
        {
            var ci = CultureInfo.CurrentCulture;
            return date.ToString(ci.DateTimeFormat.ShortDatePattern, ci);
        }

        /// <summary>
        /// The third argument picks the long time pattern. When the second is true, First holds the
        /// short date and Last rejoins both time parts. Otherwise the time parts are returned
        /// directly.
        /// </summary>
        public static ActivityCollection OrderStub(DateTime loc, bool time, bool date)
        {
            var lc = RemoveAspect(loc, date);
            var r = new ActivityCollection();
            if (time)
            {
                r.First = Allocate(loc);
                r.Separator = MenuItemInfo.JoinDisk(1708);
                r.Last = (new ActivityCollection() { First = lc.First, Separator = MenuItemInfo.JoinDisk(3373), Last = lc.Last }).ToString();
            }
            else
            {
                r.First = lc.First;
                r.Separator = MenuItemInfo.JoinDisk(3373);
                r.Last = lc.Last;
            }
            return r;
        }

        /// <summary>
        /// OrderStub gets localTime as its date switch and time as its long-pattern switch.
        /// MarkOffset puts the tick at the middle of the separator. For example, with date 30,
        /// separator 4 and time 20 pixels wide, MarkOffset is 32 and Width is 62, which includes
        /// minLabelWidth as padding.
        /// </summary>
        private OutlineDictionary Close(DateTime date, bool time, bool localTime,
            Func<string, double> widthRemaining)
        {
            var interval = new OutlineDictionary()
            {
                HasDate = localTime
            };
            var parts = OrderStub(date, localTime, time);
            var dateWidth = widthRemaining(parts.First);
            var timeWidth = widthRemaining(parts.Last);
            var sepWidth = widthRemaining(parts.Separator);

            interval.Label = parts.ToString();
            interval.MarkOffset = dateWidth + (sepWidth / 2);
            interval.Width = dateWidth +
                sepWidth + timeWidth + minLabelWidth;
            return interval;
        }

        public OutlineDictionary[] UpdateFunction(Func<string, double> widthRemaining, int dockingWidth)
        {
            // These guards avoid dividing by a zero width and avoid date arithmetic at the
            // DateTime limits.
            if (session.ViewPeriod == TimeSpan.Zero ||
                session.ViewRightTime == DateTime.MaxValue ||
                session.ViewRightTime == DateTime.MinValue || dockingWidth == 0)
                return new OutlineDictionary[0];
            // The long-by-int division truncates before the conversion to double.
            double ticksPerPixel = session.ViewPeriod.Ticks / dockingWidth;
            var interval = GetInterval(ticksPerPixel);

            // The pixel gap between neighbouring ticks.
            var labelWidth = (int)(interval.Ticks / ticksPerPixel);
            // Six spare slots cover the ticks before the left edge (the loop starts at -2) and the
            // partial tick past each edge.
            var count = (session.ViewPeriod.Ticks / interval.Ticks) + 3;
            count += 3;

            OutlineDictionary[] list = new OutlineDictionary[count];

            var loc = session.ViewRightTime.ToLocalTime();
            // The first interval boundary strictly after the left edge of the view, in local time:
            // left edge ticks are floored to a multiple of the interval, then one interval is
            // added.
            var linePoint = new DateTime(((loc.Ticks - session.ViewPeriod.Ticks) / interval.Ticks *
                interval.Ticks) + interval.Ticks);
            
            if (linePoint == DateTime.MinValue || linePoint == DateTime.MaxValue)
                return new OutlineDictionary[0];

            // Render out all the normal entries
            var useLongTime = interval.TotalMinutes < 1;
            double lastX = double.MinValue;
            int next = 0;

            for (int i = -2; i < count - 2; i++)
            {
                var tickDate = linePoint.AddTicks(i * interval.Ticks);
                if (tickDate == DateTime.MaxValue || tickDate == DateTime.MinValue)
                    return new OutlineDictionary[0];
                // Offset from the right edge, shifted so that the right edge lands at
                // dockingWidth.
                float x = (float)(tickDate.Subtract(loc).Ticks / ticksPerPixel) + dockingWidth;

                var hasDate = Domain.JoinDisk(tickDate.AddDays(1), DateTime.Now);
                // Close runs only if settingStore.JoinDisk calls the factory. The returned object
                // then has X and IsShowing changed below.
                OutlineDictionary tim = settingStore.JoinDisk(tickDate, hasDate,
                    () => Close(tickDate, useLongTime, hasDate, widthRemaining));
                tim.IsShowing = true;
                tim.X = x - tim.MarkOffset;
                // When a label is wider than the tick gap, only ticks whose interval index is a
                // multiple of (int)(Width/labelWidth + 1) stay. For example, Width 62 and
                // labelWidth 30 keep every third tick.
                if (tim.Width > labelWidth)
                {
                    if (labelWidth == 0)
                        tim.IsShowing = false;
                    else if ((long)Math.Round((double)(tickDate.Ticks / interval.Ticks))
                        % (int)((tim.Width / labelWidth) + 1) != 0)
                        tim.IsShowing = false;
                }
                // prevents overlaps.
                if (tim.X <= lastX)
                    tim.IsShowing = false;
                // lastX records the right end of the last shown label, so the next one must start
                // past it.
                if (tim.IsShowing)
                {
                    lastX = tim.X + tim.Width;
                    list[next] = tim;
                    next++;
                }
            }
            // Done rendering normal entries.

            Array.Resize(ref list, next);
            // Trimmed to the labels actually shown, in left-to-right order.
            return list;
        }

        private static string timeSep;
    }
}
