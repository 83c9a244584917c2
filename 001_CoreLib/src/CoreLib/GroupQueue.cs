/*
 * Carries the start time, interval and collector id of a trace as an INextTraceStartedEventArgs
 * value, with plain read-write properties and no checks.
 */
using Remoting;
using System;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.External)]
    public class GroupQueue : INextTraceStartedEventArgs
    {
        private DateTime traceDatime;
        private TimeSpan traceInterval;
        private string collectorId;

        public DateTime TraceDatime
        {
            get { return traceDatime; }
            set { traceDatime = value; }
        }

        public TimeSpan TraceInterval
        {
            get { return traceInterval; }
            set { traceInterval = value; }
        }

        /// <summary>
        /// May hold null, since nothing here sets it.
        /// </summary>
        public string CollectorID
        {
            get { return collectorId; }
            set { collectorId = value; }
        }
    }
}
