/*
 * Describes a disposable, named summary of hosts drawn from collectors, identified by ContractID,
 * UniqueID and DbID and linked to a configuration ID. It declares events for trace hops, host name
 * resolution, target host changes, summary changes and renames, and collector configuration,
 * status and trace-interval changes. Hosts are added or removed one at a time by collector ID and
 * host ID, or all together for a session ID.
 */
using CoreLib;
using Remoting;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using Utils;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ISummary : IDisposable
    {
        event EmulatorLoader TraceHopEvent;
        event DockingPaneSite HostNameResolved;
        event ClientHelper TargetHostChanged;
        event PcitureInfo SummaryChanged;
        event DockingPaneSet SummaryRenamed;
        event AssistantDictionary CollectorConfigurationChanged;
        event MemorySettings CollectorStatusChanged;
        event ClientConverter CollectorTraceIntervalChanged;

        [Member(order: 1)]
        string ContractID { get; set; }

        [Member(order: 2)]
        List<ISummaryItem> Hosts { get; set; }

        [Member(order: 3)]
        bool IsAllTargets { get; set; }

        [Member(order: 4)]
        string UniqueID { get; set; }

        [Member(order: 5)]
        string Name { get; set; }

        [Member(order: 6)]
        int DbID { get; set; }

        [Member(order: 7)]
        string ConfigurationID { get; set; }

        /// <summary>
        /// SetConfigID has a synchronous form and a Task-returning SetConfigIDAsync, and both take
        /// the new configuration ID.
        /// </summary>
        void SetConfigID(string configID);

        Task SetConfigIDAsync(string configID);

        void AddHost(string collectorID, int hostID);

        void RemoveHost(string collectorID, int hostID);

        void RemoveAllHostsFromSession(string sessionID);

        void SetName(string NewName);

        bool AnyRequireEntireDataAggregation();
    }
}
