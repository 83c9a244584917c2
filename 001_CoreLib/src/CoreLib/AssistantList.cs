/*
 * Event data for one trace result: a trace number, host details as a FunctionLayout, a hop number,
 * a latency and a completion flag, all plain read-write properties with no checks.
 */
using System;

namespace CoreLib
{
    public class AssistantList : EventArgs
    {
        private int traceNum;
        private FunctionLayout hostInfo;
        /// <summary>
        /// A byte, so hop numbers stay within 0 to 255.
        /// </summary>
        private byte hopNum;
        private float latency;

        public int TraceNum
        {
            get { return traceNum; }
            set { traceNum = value; }
        }

        public FunctionLayout HostInfo
        {
            // Returns the stored reference, which stays null until a FunctionLayout is set.
            get { return hostInfo; }
            set { hostInfo = value; }
        }

        public byte HopNum
        {
            get { return hopNum; }
            set { hopNum = value; }
        }

        public float Latency
        {
            get { return latency; }
            set { latency = value; }
        }

        //Identifies last packet of trace.
        private bool traceComplete;
        //Identifies last packet of trace.
        public bool TraceComplete
        {
            get { return traceComplete; }
            set { traceComplete = value; }
        }
    }
}
