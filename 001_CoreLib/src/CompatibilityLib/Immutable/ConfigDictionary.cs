/*
 * Keeps a sorted store of data-point buckets keyed by long values, along with the view period,
 * plot point count and jitter flag they were built for. It also works out which key range still
 * has to be fetched for a new view. OldestContained and NewestContained read the two ends of the
 * store, and RemoveAspect checks them and the stored settings against a request. RemoveAspect only
 * reads the three settings, which change only through their setters. JoinDisk empties the store
 * under a lock on the list.
 */
using System;

namespace CoreLib
{
    public class ConfigDictionary
    {
        public const int activeData = 3;

        private TimeSpan viewPeriod;

        private int plotPointCount;

        private bool jitterEnabled;

        public TimeSpan ViewPeriod
        {
            get
            {
                return viewPeriod;
            }
            set
            {
                viewPeriod = value;
            }
        }

        public int PlotPointCount
        {
            get
            {
                return plotPointCount;
            }
            set
            {
                plotPointCount = value;
            }
        }

        public bool JitterEnabled
        {
            get
            {
                return jitterEnabled;
            }
            set
            {
                jitterEnabled = value;
            }
        }

        /// <summary>
        /// First key of the sorted list, or long.MinValue when the store is empty; RemoveAspect
        /// treats that value as the empty marker.
        /// </summary>
        public long OldestContained
        {
            get
            {
                if (propStoreLength.Count > 0)
                {
                    return propStoreLength.Keys[0];
                }
                return long.MinValue;
            }
        }

        /// <summary>
        /// Last key of the list, with the same long.MinValue result when empty.
        /// </summary>
        public long NewestContained
        {
            get
            {
                if (propStoreLength.Count > 0)
                {
                    return propStoreLength.Keys[propStoreLength.Count - 1];
                }
                return long.MinValue;
            }
        }

        /// <summary>
        /// SortedList keeps its keys in ascending order, so index 0 is the oldest key and Count - 1
        /// the newest.
        /// </summary>
        public System.Collections.Generic.SortedList<long, Seldevel.Model.IDataPointBucket> propStoreLength = new System.Collections.Generic.SortedList<long, Seldevel.Model.IDataPointBucket>();

        public ConfigDictionary()
        {
        }

        public void JoinDisk()
        {
            // The lock is taken on the list itself, so other code touching propStoreLength has to
            // lock the same object to be excluded.
            lock (propStoreLength)
            {
                propStoreLength.Clear();
            }
        }

        /// <summary>
        /// Returns the tick range to request, or ActionResolver.JoinDisk when no branch applies;
        /// the first matching branch wins, so the order of the tests decides the result.
        /// </summary>
        public ActionResolver RemoveAspect(TimeSpan viewPeriod, int plotPointCount, bool jitterEnabled, DateTime viewStart, DateTime viewEnd, DateTime limitStart, DateTime limitEnd, long interval)
        {
            long start = Utils.PluginListConfigToken.RemoveAspect(viewStart, interval).Ticks;
            long end = Utils.PluginListConfigToken.RemoveAspect(viewEnd, interval).Ticks;
            // A third of the TimeSpan that BuilderInfo.JoinDisk gives for the two view ends, cut
            // down to a whole multiple of interval: 1000 ticks gives 333, and with interval 10
            // that becomes 330. interval must be non-zero or the % throws.
            long margin = BuilderInfo.JoinDisk(viewEnd, viewStart).Ticks / 3;
            margin -= margin % interval;

            ActionResolver range = new ActionResolver();
            // Empty store: request the whole view plus the margin on both sides.
            if (OldestContained == long.MinValue)
            {
                range.Start = start - margin;
                range.End = end + margin;
            }
            else if (PageManager.JoinDisk(viewPeriod, ViewPeriod) || plotPointCount != PlotPointCount || jitterEnabled != JitterEnabled)
            {
                // Reached when PageManager.JoinDisk returns true for the two periods, or when the
                // point count or jitter flag differ from the stored ones; the full padded range is
                // requested.
                range.Start = start - margin;
                range.End = end + margin;
            }
            else if (viewStart.Ticks < OldestContained && OldestContained > limitStart.Ticks && viewEnd.Ticks > NewestContained && NewestContained < limitEnd.Ticks)
            {
                // The view reaches past both stored ends and neither end is at its limit, so one
                // padded range covering everything is requested.
                range.Start = start - margin;
                range.End = end + margin;
            }
            else if (viewStart.Ticks - interval < OldestContained && OldestContained > limitStart.Ticks)
            {
                // Only the older side is missing, so the range runs from the padded start up to
                // OldestContained. Because of the "- interval" in the test, a view start less than
                // one interval above the oldest key still triggers this branch.
                range.Start = start - margin;
                range.End = OldestContained;
            }
            else if (viewEnd.Ticks > NewestContained && NewestContained < limitEnd.Ticks)
            {
                // Only the newer side is missing; the range begins one interval past
                // NewestContained and runs to the padded end.
                range.Start = NewestContained + interval;
                range.End = end + margin;
            }
            else
            {
                return ActionResolver.JoinDisk;
            }

            // An empty span is reported the same way as having nothing to fetch.
            if (range.End == range.Start)
            {
                return ActionResolver.JoinDisk;
            }
            return range;
        }
    }
}
