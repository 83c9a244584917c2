/*
 * Accumulates the latency results of neighbouring samples that fall in one time bucket.
 * MenuItemType creates one per bucket, sets FirstLatency and the sample indexes, feeds each
 * sample's latency to Allocate, and sets Jitter afterwards. Allocate counts each latency as lost,
 * as not participating, or as a value that updates the minimum, maximum and running average. The
 * read-only properties derive the loss percentage and the flags from those counts.
 */
using Remoting;

namespace CoreLib
{
    [ConstructClass(ConstructType.External)]
    public class ToolbarFactory : Seldevel.Model.IDataPointBucket
    {
        private long period;
        private bool isStartTrace;
        private int unitNumber;

        private float firstLatency;

        /// <summary>
        /// Starts at MenuFactory.activeData; while LatencyCount is 0, Allocate multiplies it by
        /// zero.
        /// </summary>
        private float averageLatency = MenuFactory.activeData;
        private float latencyMinimum;
        private float latencyMaximum;

        private float jitter;
        /// <summary>
        /// Both counters are short and wrap past 32767 when incremented in an unchecked context.
        /// </summary>
        private short latencyCount;
        private bool hasNotParticipating;
        private short lostPacketCount;
        /// <summary>
        /// Sample index
        /// </summary>
        private int sampleSetIndexEnd;

        /// <summary>
        /// Sample index
        /// </summary>
        private int sampleSetIndexStart;
        public ToolbarFactory()
        {

        }

        /// <summary>
        /// Time interval since previous sample
        /// </summary>
        public long Period
        {
            // MenuItemType sets this from each sample's interval and never lets it fall below the
            // bucket length in ticks.
            get { return period; }
            set { period = value; }
        }

        /// <summary>
        /// First packet of a trace
        /// </summary>
        public bool IsStartTrace
        {
            get { return isStartTrace; }
            set { isStartTrace = value; }
        }

        public int UnitNumber
        {
            get { return unitNumber; }
            set { unitNumber = value; }
        }

        public float FirstLatency
        {
            get { return firstLatency; }
            set { firstLatency = value; }
        }

        public float LatencyMinimum
        {
            get { return latencyMinimum; }
            set { latencyMinimum = value; }
        }

        public float LatencyMaximum
        {
            get { return latencyMaximum; }
            set { latencyMaximum = value; }

        }


        public float Jitter
        {
            get { return jitter; }
            set { jitter = value; }
        }

        /// <summary>
        /// Request timed out
        /// </summary>
        public bool JoinDisk
        {
            get
            {
                // Tests only FirstLatency, the latency of the sample that opened the bucket, and
                // none of the later ones.
                return MenuFactory.RemoveAspect(FirstLatency);
            }
        }

        /// <summary>
        /// User disabled icmp packet processing
        /// </summary>
        public bool FirstIsNotParticipating
        {
            get
            {
                return MenuFactory.ViewBookmark(FirstLatency);
            }
        }

        /// <summary>
        /// Average latency = LatencySum / LatencyCount
        /// </summary>
        public float AverageLatency
        {
            get { return averageLatency; }
            set { averageLatency = value; }
        }

        /// <summary>
        /// Latencies count above
        /// </summary>
        public short LatencyCount
        {
            get { return latencyCount; }
            set { latencyCount = value; }
        }

        /// <summary>
        /// No data for this period otherwise would be latency
        /// </summary>
        public bool HasNotParticipating
        {
            get { return hasNotParticipating; }
            set { hasNotParticipating = value; }
        }

        /// <summary>
        /// Percent of packets lost = 100 * LostPacketCount / (LatencyCount + LostPacketCount)
        /// </summary>
        public float LostPacketPc
        {
            get
            {
                // With no latencies the result is 100 if anything was lost and 0 otherwise; 3
                // latencies and 1 loss give 100 * 1 / 4 = 25.
                if (LatencyCount == 0)
                {
                    if (LostPacketCount > 0)
                        return 100;

                    return 0;
                }

                return 100f * LostPacketCount / (LatencyCount + LostPacketCount);
            }
        }

        /// <summary>
        /// Number of times JoinDisk==true
        /// </summary>
        public short LostPacketCount
        {
            get { return lostPacketCount; }
            set { lostPacketCount = value; }
        }

        /// <summary>
        /// True if LostPacketCount > 0
        /// </summary>
        public bool RemoveAspect
        {
            get
            {
                return (LostPacketCount > 0);
            }
        }

        /// <summary>
        /// True if Latency not lost and enabled
        /// </summary>
        public bool HasData
        {
            get
            {
                // A single not-participating sample hides every counted latency.
                if (LatencyCount > 0)
                    return !HasNotParticipating;

                return false;
            }

        }

        public void Allocate(float latency)
        {
            // The checks run in order, so a latency that passes the timed-out test is never
            // checked for non-participation or added to the statistics.
            if (MenuFactory.RemoveAspect(latency))//timed out
            {
                LostPacketCount++;
                return;
            }

            if (MenuFactory.ViewBookmark(latency))//icmp disabled, no data
            {
                HasNotParticipating = true;
                return;
            }


            // 0 counts as not yet set, so the first value taken replaces it.
            if (LatencyMinimum == 0 || latency < LatencyMinimum)
                LatencyMinimum = latency;

            if (LatencyMaximum == 0 || latency > LatencyMaximum)
                LatencyMaximum = latency;


            // Running mean from the previous average and count: an average of 10 over 2 samples,
            // then a latency of 16, gives (20 + 16) / 3 = 12.
            float total = (AverageLatency * LatencyCount) + latency;

            AverageLatency = total / ++LatencyCount;

            // A NaN result falls back to MenuFactory.activeData.
            if (float.IsNaN(AverageLatency))
            {
                AverageLatency = MenuFactory.activeData;
            }

        }

        /// <summary>
        /// End index in List[QueueSet]
        /// </summary>
        public int SampleSetIndexEnd
        {
            // Set once when MenuItemType opens the bucket, to the highest sample index in it.
            get { return sampleSetIndexEnd; }
            set { sampleSetIndexEnd = value; }
        }

        /// <summary>
        /// From index in List[QueueSet]
        /// </summary>
        public int SampleSetIndexStart
        {
            // Rewritten by each sample that is added, so it ends at the lowest index in the
            // bucket.
            get { return sampleSetIndexStart; }
            set { sampleSetIndexStart = value; }
        }
    }
}
