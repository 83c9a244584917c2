/*
 * Gives the start DateTime and interval of the next trace, together with the collector ID it
 * belongs to.
 */
using Remoting;
using System;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface INextTraceStartedEventArgs
    {
        [Member(order: 1)]
        DateTime TraceDatime { get; set; }

        [Member(order: 2)]
        TimeSpan TraceInterval { get; set; }

        [Member(order: 3)]
        string CollectorID { get; set; }
    }
}
