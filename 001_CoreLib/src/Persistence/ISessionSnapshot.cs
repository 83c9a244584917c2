/*
 * Snapshot of one session: its ID, start and end times, target description and IP, original
 * target, persistence mode, ad hoc load cycles, sample count and state. It also carries
 * DynamicDnsMode, CollectorMode, Sentinel and Magneto IDs, and the hub's sentinel and session IDs
 * as longs, with members ordered 1 to 16.
 */
using Remoting;
using System;
using Seldevel.Controller;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISessionSnapshot
    {
        [Member(order: 1)]
        string SessionID { get; set; }

        [Member(order: 2)]
        DateTime StartTime { get; set; }

        [Member(order: 3)]
        DateTime EndTime { get; set; }

        [Member(order: 4)]
        string TargetDescription { get; set; }

        [Member(order: 5)]
        System.Net.IPAddress TargetIP { get; set; }

        [Member(order: 6)]
        SessionPersistenceMode PersistenceMode { get; set; }

        [Member(order: 7)]
        int AdHocLoadCycles { get; set; }

        [Member(order: 8)]
        long SampleCount { get; set; }

        [Member(order: 9)]
        string OriginalTarget { get; set; }

        [Member(order: 10)]
        SessionState State { get; set; }

        [Member(order: 11)]
        DynamicDnsMode DynamicDnsMode { get; set; }

        [Member(order: 12)]
        string SentinelID { get; set; }

        [Member(order: 13)]
        long HubSentinelID { get; set; }

        [Member(order: 14)]
        long HubSessionID { get; set; }

        [Member(order: 15)]
        CollectorMode CollectorMode { get; set; }

        [Member(order: 16)]
        string MagnetoID { get; set; }

        /// <summary>
        /// Alias, DisplayName and DisplayDate are read-only and untagged, unlike the sixteen
        /// ordered members above.
        /// </summary>
        string Alias { get; }
        string DisplayName { get; }
        string DisplayDate { get; }
    }
}
