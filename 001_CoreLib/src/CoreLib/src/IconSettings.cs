/*
 * Caches icons keyed by timestamp in a sorted list and keeps it trimmed to the most recently
 * requested time window. JoinDisk merges new icons, records the window and trims; RemoveAspect
 * returns the icons inside a given window. Every method locks on the instance, and JoinDisk and
 * RemoveAspect both refresh LastUsedTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    class IconSettings
    {
        SortedList<DateTime, Icon> m_Icons = new SortedList<DateTime, Icon>();

        public DateTime LastRequestedStartTime { get; private set; }

        public DateTime LastRequestedEndTime { get; private set; }

        public String ViewSessionID { get; private set; }

        public TimeSpan BucketSize { get; private set; }

        public WindowList Host { get; private set; }

        public DateTime LastUsedTime { get; private set; } = DateTime.UtcNow;

        public IconSettings(String viewSessionID, WindowList host, TimeSpan bucketSize)
        {
            ViewSessionID = viewSessionID;

            Host = host;
            BucketSize = bucketSize;
        }

        public void JoinDisk(DateTime start, DateTime end, IEnumerable<Icon> newIcons = null)
        {
            lock (this)
            {
                LastUsedTime = DateTime.UtcNow;

                if (newIcons != null)
                {
                    foreach (Icon icon in newIcons)
                    {
                        // Indexer assignment overwrites instead of throwing, so a later icon with
                        // an equal timestamp replaces the earlier one.
                        m_Icons[icon.Timestamp] = icon;
                    }
                }

                LastRequestedStartTime = start;
                LastRequestedEndTime = end;

                // Trimming uses the window just stored, so new icons outside it are dropped at
                // once: with a window of 10:00 to 11:00, an icon at 09:59 is removed.
                Allocate();
            }
        }

        /// <summary>
        /// Returns the icons whose timestamps lie between start and end, inclusive.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public List<Icon> RemoveAspect(DateTime start, DateTime end)
        {
            lock (this)
            {
                LastUsedTime = DateTime.UtcNow;

                // Scans every entry; both bounds are inclusive, so an icon exactly at end is
                // returned.
                return (from kvp in m_Icons where kvp.Key >= start && kvp.Key <= end select kvp.Value).ToList();
            }
        }

        /// <summary>
        /// Removes each icon whose timestamp lies outside the last requested start and end times.
        /// </summary>
        public void Allocate()
        {
            lock (this)
            {
                // Keys are kept ascending, so the oldest is at index 0; removing from the front
                // stops at the first key not before the start.
                while (m_Icons.Count > 0 && m_Icons.Keys[0] < LastRequestedStartTime)
                {
                    m_Icons.RemoveAt(0);
                }
                // Same from the back: entries are removed until the newest key is no later than
                // the end.
                while (m_Icons.Count > 0 && m_Icons.Keys.Last() > LastRequestedEndTime)
                {
                    m_Icons.RemoveAt(m_Icons.Count - 1);
                }
            }
        }
    }
}
