/*
 * One trace reply: collector, trace number and date, packet sequence number, latency, the hop's
 * host ID, an error message, and endpoint, timeout and completion flags, ordered 1 to 10.
 */
using Remoting;
using System;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ITraceResult
    {
        [Member(order: 1)]
        string CollectorID { get; set; }

        [Member(order: 2)]
        int TraceNumber { get; set; }

        [Member(order: 3)]
        DateTime TraceDate { get; set; }

        [Member(order: 4)]
        ushort SeqNumber { get; set; } // 65,535 packets is probably enough for now

        [Member(order: 5)]
        float Latency { get; set; }

        [Member(order: 6)]
        int HopHostID { get; set; }

        [Member(order: 7)]
        string ErrorMsg { get; set; }

        [Member(order: 8)]
        bool IsEndpoint { get; set; }

        [Member(order: 9)]
        bool TimedOut { get; set; }

        [Member(order: 10)]
        bool Completed { get; set; }
    }
}
