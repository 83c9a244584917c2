/*
 * Holds one timestamped sample of connection statistics: jitter, average, maximum and minimum
 * latency, sent and lost counts, two flags and a database host ID, with a multi-line ToString for
 * inspection.
 */
using System;

namespace CoreLib {
    public class Icon : VectorType {
        /// <summary>
        /// Set once in the constructor; no setter exists.
        /// </summary>
        readonly DateTime timestamp;

        float jitter;
        /// <summary>
        /// Latencies start at -1, so a latency that was never assigned reads as -1 rather than 0.
        /// </summary>
        float latencyAverage = -1;
        float latencyMaximum = -1;
        float latencyMinimum = -1;
        bool isConnected;
        bool hasStartStop;
        int lostCount;
        int sentCount;
        int hostDbID;

        public Icon(DateTime timestamp) {
            this.timestamp = timestamp;
        }

        /// <summary>
        /// Backed by the isConnected field.
        /// </summary>
        public bool HasNonParticipating { get => isConnected; set => isConnected = value; }
        public bool HasStartStop { get => hasStartStop; set => hasStartStop = value; }
        public float Jitter { get => jitter; set => jitter = value; }
        public float LatencyAverage { get => latencyAverage; set => latencyAverage = value; }
        public float LatencyMaximum { get => latencyMaximum; set => latencyMaximum = value; }
        public float LatencyMinimum { get => latencyMinimum; set => latencyMinimum = value; }
        public int LostCount { get => lostCount; set => lostCount = value; }
        public int SentCount { get => sentCount; set => sentCount = value; }
        /// <summary>
        /// Sent minus lost: 10 sent with 2 lost gives 8.
        /// </summary>
        public int JoinDisk => SentCount - LostCount;
        public int HostDbID { get => hostDbID; set => hostDbID = value; }
        public DateTime Timestamp => timestamp;

        public override string ToString() {
            // Prints seven label-value pairs separated by CRLF; the Timestamp is labelled Pos and
            // HasNonParticipating is labelled MHub.
            return string.Format("{0}: {1}\r\n{2}: {3}\r\n{4}: {5}\r\n{6}: {7}\r\n{8}: {9}\r\n{10}: {11}\r\n{12}: {13}",
               /*0*/"Pos", /*1*/Timestamp,
               /*2*/"MHub", /*3*/HasNonParticipating,
               /*4*/"HasStartStop", /*5*/HasStartStop,
               /*6*/"Jit", /*7*/Jitter,
               /*8*/"AvgLatency", /*9*/LatencyAverage,
               /*10*/"Sent", /*11*/SentCount,
               /*12*/"Lost", /*13*/LostCount);
        }
    }
}
