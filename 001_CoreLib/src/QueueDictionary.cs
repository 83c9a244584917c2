/*
 * Holds an aggregation window, made of a bucket size plus start and end times, with a flag view
 * and a copy method.
 */
using System;

namespace CoreLib
{
    public class QueueDictionary
    {
        public TimeSpan BucketSize { get; set; }
        public DateTime AggregationStart { get; set; }
        public DateTime AggregationEnd { get; set; }

        /// <summary>
        /// True when BucketSize is non-zero; assigning true does nothing, while assigning false
        /// clears all three values.
        /// </summary>
        public bool JoinDisk
        {
            get
            {
                return BucketSize != default(TimeSpan);
            }
            set
            {
                if (value)
                {
                    return;
                }

                BucketSize = default(TimeSpan);
                AggregationStart = default(DateTime);
                AggregationEnd = default(DateTime);
            }
        }

        /// <summary>
        /// Copies all three values; a null argument throws.
        /// </summary>
        public void RemoveAspect(QueueDictionary timerDimensions)
        {
            this.BucketSize = timerDimensions.BucketSize;
            this.AggregationStart = timerDimensions.AggregationStart;
            this.AggregationEnd = timerDimensions.AggregationEnd;
        }
    }
}
