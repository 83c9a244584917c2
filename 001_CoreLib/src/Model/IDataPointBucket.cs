/*
 * One aggregated period of latency data: first, average, minimum and maximum latency, latency and
 * lost-packet counts held as shorts, jitter, a unit number and participation flags. Members 1 to
 * 11 are contract-ordered. FirstIsNotParticipating, LostPacketPc and HasData are read-only and
 * untagged.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IDataPointBucket
    {
        [Member(1)]
        long Period { get; set; }

        [Member(2)]
        bool IsStartTrace { get; set; }

        [Member(3)]
        float FirstLatency { get; set; }

        [Member(4)]
        float AverageLatency { get; set; }

        [Member(5)]
        short LatencyCount { get; set; }

        [Member(6)]
        bool HasNotParticipating { get; set; }

        [Member(7)]
        short LostPacketCount { get; set; }

        [Member(8)]
        float Jitter { get; set; }

        [Member(9)]
        int UnitNumber { get; set; }

        [Member(10)]
        float LatencyMinimum { get; set; }

        [Member(11)]
        float LatencyMaximum { get; set; }

        bool FirstIsNotParticipating { get; }

        float LostPacketPc { get; }

        bool HasData { get; }
    }
}
