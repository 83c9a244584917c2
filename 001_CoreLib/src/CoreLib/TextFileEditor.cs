/*
 * Holds the state of one hop of a route: its host, hop number, address, display name, endpoint
 * flag, time range and a statistics object. Most readings go through Stats.StatDefs indexers and
 * fall back to local fields, NaN or 0 while no Stats is attached. Callers pass updates through the
 * bool-returning methods, each of which reports whether a compared value differs and then stores
 * the new values. Stats is assigned only by SelectDockingPane. A host change calls RemoveAspect,
 * which resets the response flag and time range and clears Stats.
 */
using System;

namespace CoreLib
{
    public class TextFileEditor
    {
        /// <summary>
        /// Local copies used while Stats is null; the setters write both the field and Stats.
        /// </summary>
        private string configName = string.Empty;
        private string sentinelName = string.Empty;

        private Seldevel.Model.IHost host;
        private int hop;
        private Seldevel.Model.IRouteHostStat stats;
        private Seldevel.Controller.CollectorStatus collectorStatus;
        private bool hasAlert;
        private Seldevel.Controller.ICollector collector;
        private System.Net.IPAddress ip;
        /// <summary>
        /// Derived from ip; only the IP setter assigns ipInt and ipString.
        /// </summary>
        private System.Numerics.BigInteger ipInt;
        private string ipString;
        private string name;
        private float routeMaxLatency;
        private bool zeroSamplesInSet;
        private bool hasTimegraph;
        private bool hasResponded;
        private bool isEndPoint;
        private DateTime startTime;
        private DateTime endTime;

        public Seldevel.Model.IHost Host
        {
            get
            {
                return host;
            }
            set
            {
                host = value;
            }
        }

        public int Hop
        {
            get
            {
                return hop;
            }
            set
            {
                hop = value;
            }
        }

        public Seldevel.Model.IRouteHostStat Stats
        {
            get
            {
                return stats;
            }
            private set
            {
                stats = value;
            }
        }

        public string ConfigName
        {
            // Passes the local field as the indexer's second argument, and returns the field
            // itself when Stats is null or the indexer gives null.
            get => Stats?.StatDefs.ConfigName[Stats, configName] ?? configName;
            set
            {
                configName = value;
                if (Stats != null)
                {
                    // The setter passes null as the indexer's second argument, while the getter
                    // passes the local field.
                    Stats.StatDefs.ConfigName[Stats, null] = value;
                }
            }
        }

        public string SentinelName
        {
            get => Stats?.StatDefs.SentinelName[Stats, sentinelName] ?? sentinelName;
            set
            {
                sentinelName = value;
                if (Stats != null)
                {
                    Stats.StatDefs.SentinelName[Stats, null] = value;
                }
            }
        }

        public Seldevel.Controller.CollectorStatus CollectorStatus
        {
            // Unlike the string properties, the getter passes Uninitialized, so the local field is
            // returned only when Stats is null.
            get => Stats?.StatDefs.CollectorStatus[Stats, Seldevel.Controller.CollectorStatus.Uninitialized] ?? collectorStatus;
            set
            {
                collectorStatus = value;
                if (Stats != null)
                {
                    Stats.StatDefs.CollectorStatus[Stats, Seldevel.Controller.CollectorStatus.Uninitialized] = value;
                }
            }
        }

        public bool HasAlert
        {
            // The getter passes the local flag as the indexer's second argument, the setter passes
            // false.
            get => Stats?.StatDefs.HasAlert[Stats, hasAlert] ?? hasAlert;
            set
            {
                hasAlert = value;
                if (Stats != null)
                {
                    Stats.StatDefs.HasAlert[Stats, false] = value;
                }
            }
        }

        public float LastLatency
        {
            // Latency readings are NaN rather than 0 when no Stats is attached, while the packet
            // counts below fall back to 0.
            get => Stats?.StatDefs.LastLatency[Stats, 0f] ?? float.NaN;
        }

        public float Average
        {
            get => Stats?.StatDefs.Average[Stats, 0f] ?? float.NaN;
        }

        public float Minimum
        {
            get => Stats?.StatDefs.Minimum[Stats, 0f] ?? float.NaN;
        }

        public float Maximum
        {
            get => Stats?.StatDefs.Maximum[Stats, 0f] ?? float.NaN;
        }

        public float Jitter
        {
            get => Stats?.StatDefs.Jitter[Stats, 0f] ?? float.NaN;
        }

        public int TotalPacketCount
        {
            get => Stats?.StatDefs.TotalPacketCount[Stats, 0] ?? 0;
        }

        public int LostPacketCount
        {
            get => Stats?.StatDefs.LostPacketCount[Stats, 0] ?? 0;
        }

        public int GoodPacketCount
        {
            get
            {
                // Computed from the two counts on each read, so it is 0 when no Stats is attached.
                return TotalPacketCount - LostPacketCount;
            }
        }

        public Seldevel.Controller.ICollector Collector
        {
            get
            {
                return collector;
            }
            set
            {
                collector = value;
            }
        }

        public System.Net.IPAddress IP
        {
            get
            {
                return ip;
            }
            set
            {
                ip = value;
                // Every assignment to IP recomputes IPInt and IPString, whose setters are private,
                // so the three stay in step.
                IPInt = Utils.OptionsSettingsConfigToken.Allocate(ip);
                IPString = Utils.OptionsSettingsConfigToken.UpdateFunction(ip);
            }
        }

        public System.Numerics.BigInteger IPInt
        {
            get
            {
                return ipInt;
            }
            private set
            {
                ipInt = value;
            }
        }

        public string IPString
        {
            get
            {
                return ipString;
            }
            private set
            {
                ipString = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            private set
            {
                name = value;
            }
        }

        public float RouteMaxLatency
        {
            get
            {
                return routeMaxLatency;
            }
            private set
            {
                routeMaxLatency = value;
            }
        }

        public bool ZeroSamplesInSet
        {
            get
            {
                return zeroSamplesInSet;
            }
            private set
            {
                zeroSamplesInSet = value;
            }
        }

        public bool HasTimegraph
        {
            get
            {
                return hasTimegraph;
            }
            set
            {
                hasTimegraph = value;
            }
        }

        public bool HasResponded
        {
            get
            {
                return hasResponded;
            }
            private set
            {
                hasResponded = value;
            }
        }

        public bool IsEndPoint
        {
            get
            {
                return isEndPoint;
            }
            private set
            {
                isEndPoint = value;
            }
        }

        public DateTime StartTime
        {
            get
            {
                return startTime;
            }
            private set
            {
                startTime = value;
            }
        }

        public DateTime EndTime
        {
            get
            {
                return endTime;
            }
            private set
            {
                endTime = value;
            }
        }

        public float PacketLoss
        {
            get
            {
                // Guards the division; with no Stats, TotalPacketCount is 0 and so is the loss.
                // Example: 3 lost of 200 gives 3 / 200 * 100 = 1.5 percent.
                if (TotalPacketCount <= 0)
                {
                    return 0f;
                }
                return (float)LostPacketCount / TotalPacketCount * 100f;
            }
        }

        public bool ShouldDrawPacketLoss
        {
            get
            {
                // Host is read only when the loss is above zero, because && stops early.
                return PacketLoss > 0f && !Host.IsEmpty();
            }
        }

        /// <summary>
        /// Last pair stored by UpdateFunction.
        /// </summary>
        public VectorAttribute ob;
        public VectorAttribute oc;

        public TextFileEditor(int hop)
        {
            // Assigning IPAddress.None through IP also fills IPInt and IPString. HasResponded
            // starts false, so the first SelectDockingPane call always reports a change.
            Hop = hop;
            IP = System.Net.IPAddress.None;
            Name = "";
            RouteMaxLatency = float.NaN;
            HasResponded = false;
        }

        /// <summary>
        /// Reports whether the hop, endpoint flag, address, name or host object differ from the
        /// stored ones, then stores them all. Every comparison runs before any assignment; moving
        /// the assignments earlier would make the tests see the new values.
        /// </summary>
        public bool JoinDisk(int hop, bool isEndPoint, Seldevel.Model.IHost host)
        {
            // True when either host is null or the IDs differ, so going from no host to no host
            // also resets the statistics.
            bool hostChanged = Host == null || host == null || Host.HostID != host.HostID;
            // With no host, the name comes from MenuItemInfo.JoinDisk.
            string hostName = host == null ? MenuItemInfo.JoinDisk(3720) : host.PreferredName;
            // The address is compared only when a host is given, and Host == host compares
            // references. A name counts as changed when EditorHelper.JoinDisk returns true, the
            // same test the alias overload uses.
            bool changed = !(IsEndPoint == isEndPoint && Hop == hop && (host == null || object.Equals(IP, host.IPAddress)) && !EditorHelper.JoinDisk(Name, hostName) && Host == host);
            IsEndPoint = isEndPoint;
            Hop = hop;
            IP = host != null ? host.IPAddress : System.Net.IPAddress.None;
            Name = hostName;
            Host = host;
            if (hostChanged)
            {
                // The reset runs after the new host and name are stored.
                RemoveAspect();
            }
            return changed;
        }

        /// <summary>
        /// Sets HasResponded to false, sets StartTime and EndTime to DateTime.MinValue, and calls
        /// ClearStats on the attached Stats, which stays attached.
        /// </summary>
        public void RemoveAspect()
        {
            HasResponded = false;
            GenerateAction(DateTime.MinValue, DateTime.MinValue);
            Stats?.ClearStats();
        }

        /// <summary>
        /// Returns 0 when MenuFactory.JoinDisk accepts the values as equal with FormTable.op,
        /// otherwise 1 or -1 by plain comparison; callers only test for non-zero.
        /// </summary>
        private int CompareFloats(float first, float second)
        {
            if (MenuFactory.JoinDisk(first, second, FormTable.op))
            {
                return 0;
            }
            if (first > second)
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Returns true when the new stats differ in total packet count, jitter, last, average,
        /// minimum or maximum latency, config name or collector status; lost packets, sentinel name
        /// and alert flag are not compared.
        /// </summary>
        public bool SelectDockingPane(Seldevel.Model.IRouteHostStat newStats)
        {
            // !HasResponded comes first because Stats is still null before the first call, and the
            // short-circuit keeps it from being read. HasResponded becomes true on the next line,
            // just before Stats is assigned.
            bool changed = !HasResponded || Stats.StatDefs.TotalPacketCount[Stats, 0] - newStats.StatDefs.TotalPacketCount[newStats, 0] != 0 || CompareFloats(Stats.StatDefs.Jitter[Stats, 0f], newStats.StatDefs.Jitter[newStats, 0f]) != 0 || CompareFloats(Stats.StatDefs.LastLatency[Stats, 0f], newStats.StatDefs.LastLatency[newStats, 0f]) != 0 || CompareFloats(Stats.StatDefs.Average[Stats, 0f], newStats.StatDefs.Average[newStats, 0f]) != 0 || CompareFloats(Stats.StatDefs.Minimum[Stats, 0f], newStats.StatDefs.Minimum[newStats, 0f]) != 0 || CompareFloats(Stats.StatDefs.Maximum[Stats, 0f], newStats.StatDefs.Maximum[newStats, 0f]) != 0 || String.Compare(Stats.StatDefs.ConfigName[Stats, null], newStats.StatDefs.ConfigName[newStats, null], System.StringComparison.InvariantCulture) != 0 || Stats.StatDefs.CollectorStatus[Stats, Seldevel.Controller.CollectorStatus.Uninitialized].CompareTo(newStats.StatDefs.CollectorStatus[newStats, Seldevel.Controller.CollectorStatus.Uninitialized]) != 0;
            HasResponded = true;
            // The time range is taken from newStats before Stats is replaced.
            GenerateAction(newStats.RangeStart, newStats.RangeEnd);
            // Stats becomes what RegistryStream.JoinDisk returns for a Clone() of
            // StreamOptions.JoinDisk(newStats), not newStats itself.
            Stats = RegistryStream.JoinDisk(StreamOptions.JoinDisk(newStats).Clone());
            return changed;
        }

        public bool UpdateFunction(VectorAttribute first, VectorAttribute second)
        {
            // VectorAttribute.JoinDisk with FormTable.op is the equality test; once the first pair
            // differs, the second is not compared. Both values are stored either way.
            bool changed = !VectorAttribute.JoinDisk(ob, first, FormTable.op) || !VectorAttribute.JoinDisk(oc, second, FormTable.op);
            ob = first;
            oc = second;
            return changed;
        }

        public bool ViewBookmark(float maxLatency)
        {
            // RouteMaxLatency starts as NaN, and the new value is stored even when no change is
            // found.
            bool changed = !MenuFactory.JoinDisk(maxLatency, RouteMaxLatency, FormTable.op);
            RouteMaxLatency = maxLatency;
            return changed;
        }

        public bool OpenStub(bool zeroSamples)
        {
            // Writes only on a difference and returns whether it did; LoadSolution follows the
            // same pattern.
            if (ZeroSamplesInSet != zeroSamples)
            {
                ZeroSamplesInSet = zeroSamples;
                return true;
            }
            return false;
        }

        public bool LoadSolution(bool timegraph)
        {
            if (HasTimegraph != timegraph)
            {
                HasTimegraph = timegraph;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes both names into Host, which must be set, then reads back PreferredName. Name is
        /// replaced and true returned only when EditorHelper.JoinDisk returns true for the old and
        /// new names.
        /// </summary>
        public bool JoinDisk(string aliasName, string hostName)
        {
            Host.AliasName = aliasName;
            Host.HostName = hostName;
            string preferredName = Host.PreferredName;
            if (EditorHelper.JoinDisk(Name, preferredName))
            {
                Name = preferredName;
                return true;
            }
            return false;
        }

        public void GenerateAction(DateTime start, DateTime end)
        {
            // RemoveAspect passes DateTime.MinValue for both ends, and SelectDockingPane passes
            // the range of the new stats.
            StartTime = start;
            EndTime = end;
        }
    }
}
