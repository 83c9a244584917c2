using System;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// The result of one hop of a trace, sent to clients as the TraceHop event.
    /// </summary>
    [ConstructClass(ConstructType.All)]
    public class ActionStream : ITraceEventArgs
    {
        public ActionStream()
        {
        }

        public ActionStream(string collectorID, int hostID, DateTime traceDate)
        {
            CollectorID = collectorID;
            HostID = hostID;
            TraceDate = traceDate;
        }

        public string CollectorID { get; set; }
        public int HostID { get; set; }
        public DateTime TraceDate { get; set; }
        public TimeSpan TraceInterval { get; set; }
        public int HopNumber { get; set; }
        public bool TraceComplete { get; set; }
        public int[] RouteHosts { get; set; }
        public float Latency { get; set; }
        public long TraceNumber { get; set; }
    }
}
