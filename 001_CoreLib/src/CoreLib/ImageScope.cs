/*
 * Caches OutlineDictionary objects by date ticks for the current period, all under a lock on the
 * cache dictionary.
 */
using System;
using System.Collections.Generic;

namespace CoreLib
{
    public class ImageScope
    {
        private Dictionary<long, OutlineDictionary> propStoreLength;
        private TimeSpan lq = TimeSpan.Zero;
        public ImageScope()
        {
            propStoreLength = new Dictionary<long, OutlineDictionary>(100);
        }
        public TimeSpan ForTimeSpan
        {
            set
            {
                // The cache is cleared and the period stored only when PageManager.JoinDisk(lq,
                // value) is true.
                if (PageManager.JoinDisk(lq, value))
                {
                    lock (propStoreLength)
                    {
                        lq = value;
                        propStoreLength.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// A cached entry is reused only when its HasDate equals selected. Otherwise create runs
        /// inside the lock, and its result replaces or adds the entry.
        /// </summary>
        public OutlineDictionary JoinDisk(DateTime date, bool selected, Func<OutlineDictionary> create)
        {
            lock (propStoreLength)
            {
                if (propStoreLength.TryGetValue(date.Ticks, out OutlineDictionary dsp))
                {
                    if (dsp.HasDate == selected)
                    {
                        return dsp;
                    }
                    var newDSP = create();
                    propStoreLength[date.Ticks] = newDSP;
                    return newDSP;
                }
                var nDsp = create();
                propStoreLength.Add(date.Ticks, nDsp);
                return nDsp;
            }
        }
    }
}
