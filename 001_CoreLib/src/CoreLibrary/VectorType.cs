/*
 * Interface for one latency sample's figures: average, minimum and maximum latency, jitter, sent
 * and lost counts, and two flags; ServerStream.Allocate returns lists of these.
 */
namespace CoreLib
{
    using System;

    public interface VectorType
    {
        float LatencyAverage { get; set; }

        float LatencyMinimum { get; set; }

        float LatencyMaximum { get; set; }

        int SentCount { get; set; }

        int LostCount { get; set; }

        bool HasStartStop { get; set; }

        bool HasNonParticipating { get; set; }

        float Jitter { get; set; }

        int HostDbID { get; set; }

        /// <summary>
        /// Timestamp has only a getter, so implementers fix it and callers cannot change it.
        /// </summary>
        DateTime Timestamp { get; }
    }
}
