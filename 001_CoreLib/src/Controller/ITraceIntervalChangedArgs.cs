/*
 * Pairs a TimeSpan trace interval with the string CollectorID it applies to, as ordered contract
 * members.
 */
using System;
using Remoting;

namespace Seldevel.Controller
{
    [Contract(1)]
    public interface ITraceIntervalChangedArgs
    {
        [Member(order: 1)]
        TimeSpan Interval { get; set; }

        [Member(order: 2)]
        string CollectorID { get; set; }
    }
}
