/*
 * Describes one trace step for a collector and host: when the trace ran and at what interval, the
 * hop number, whether the trace completed, the route's host IDs and the latency. TraceNumber is
 * settable but has no contract order.
 */
using Remoting;
using System;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ITraceEventArgs
    {
        [Member(order: 1)]
        string CollectorID { get; set; }

        [Member(order: 2)]
        int HostID { get; set; }

        [Member(order: 3)]
        DateTime TraceDate { get; set; }

        [Member(order: 4)]
        TimeSpan TraceInterval { get; set; }

        [Member(order: 5)]
        int HopNumber { get; set; }

        [Member(order: 6)]
        bool TraceComplete { get; set; }

        [Member(order: 7)]
        int[] RouteHosts { get; set; }

        [Member(order: 8)]
        float Latency { get; set; }

        long TraceNumber { get; set; }
    }
}
