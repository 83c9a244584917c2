/*
 * Holds per-hop results of a trace, each an address and a loss ratio, in an array indexed by hop,
 * together with a target hop and a target probe result. The constructor marks both targets unset
 * with 65535 and NaN, which SelectDockingPane and UpdateFunction test. Read-only properties derive
 * from the array: the highest usable hop up to the target, whether the array has PageSize + 1
 * entries, and whether every needed hop is filled. LoadSolution and GenerateAction resize the
 * array, and OpenStore maps hops recording an address to hosts of the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CoreLib
{
    public class PageProvider
    {
        public class SolutionConverter
        {
            /// <summary>
            /// Can be null-checked only through its container slot; Matches and OpenStore assume
            /// Addr is set once a slot is filled.
            /// </summary>
            public System.Net.IPAddress Addr;
            public float LossRatio;
        }

        /// <summary>
        /// Public and mutable; RemoveAspect compares against PageSize + 1, which is 64 with this
        /// value.
        /// </summary>
        public static int PageSize = 63;
        /// <summary>
        /// Backing field for PacketsWereRefused.
        /// </summary>
        private bool m_firstPacket;
        /// <summary>
        /// Backing field for ReportedFinalDestination.
        /// </summary>
        private bool m_completed;
        private PageProvider.SolutionConverter[] m_solutionRecord;
        private ushort m_targetPositioningHop;
        private float m_targetProbeResult;
        #region
        /// <summary>
        /// Backing field for CreatedNewRoute.
        /// </summary>
        private bool m_reportedFinalDestination;
        private WindowTable m_matchingRoute;
        private QueueSet m_queueSet;
        private bool m_addedToEntities;
        private bool m_doingRouteDiscovery;
        #endregion
        public PageProvider(QueueSet trace, WindowTable matchingRoute, ushort hopCount, bool doingRouteDiscovery)
        {
            // Every slot starts null; a slot is filled only when a result for that hop is stored.
            this.Results = new PageProvider.SolutionConverter[hopCount];
            this.Trace = trace;
            this.TargetProbeResult = float.NaN;
            this.MatchingRoute = matchingRoute;
            // 65535 is the unset marker that SelectDockingPane checks, so while it stays, JoinDisk
            // accepts every index.
            this.TargetPositioningHop = 65535;
            this.DoingRouteDiscovery = doingRouteDiscovery;
        }
        public ushort JoinDisk
        {
            get
            {
                // Scans from the highest index down, so the first accepted slot is the deepest
                // one. A slot is skipped when it is null, when MenuFactory.Allocate returns true
                // for its LossRatio, or when it lies past TargetPositioningHop. Example: target 4
                // with slots 6 and 3 accepted returns 3.
                for (int i = (int)MemoryLayout.JoinDisk(this.Results) - 1; i >= 0; i--)
                {
                    PageProvider.SolutionConverter result = this.Results[i];
                    if (result != null && !MenuFactory.Allocate(result.LossRatio))
                    {
                        if (i <= (int)this.TargetPositioningHop)
                        {
                            return (ushort)i;
                        }
                    }
                }
                // Returned both when slot 0 is the match and when nothing matches.
                return 0;
            }
        }
        public bool PacketsWereRefused
        {
            get
            {
                return this.m_firstPacket;
            }
            set
            {
                this.m_firstPacket = value;
            }
        }
        public bool RemoveAspect
        {
            get
            {
                return (int)MemoryLayout.JoinDisk(this.Results) == PageProvider.PageSize + 1;
            }
        }
        public bool Allocate
        {
            get
            {
                // With both targets known, only hops below the target must be filled: with target
                // 3 and slots 0 to 2 set, this is true even if later slots are null.
                if (this.SelectDockingPane && this.UpdateFunction)
                {
                    for (int i = 0; i < (int)this.TargetPositioningHop; i++)
                    {
                        if (this.Results[i] == null)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                // Without a complete target, every slot of the array must be non-null, and an
                // empty array gives true.
                return this.Results.All(delegate(PageProvider.SolutionConverter era)
                {
                    return era != null;
                });
            }
        }

        /// <summary>
        /// Counts the hops in the solution record whose recorded address equals the given address.
        /// </summary>
        /// <param name="address">The address to look for.</param>
        /// <returns>The number of hops recorded with that address.</returns>
        public int OrderStub(System.Net.IPAddress address)
        {
            // The helper carries the address into Matches, which skips null slots.
            PageProvider.WindowConverter name = new PageProvider.WindowConverter();
            name.address = address;
            return Enumerable.Count<PageProvider.SolutionConverter>(this.Results, new Func<PageProvider.SolutionConverter, bool>(name.Matches));
        }

        public bool CreatedNewRoute
        {
            get
            {
                return this.m_reportedFinalDestination;
            }
            set
            {
                this.m_reportedFinalDestination = value;
            }
        }
        public bool SelectDockingPane
        {
            get
            {
                return this.TargetPositioningHop != 65535;
            }
        }
        public bool UpdateFunction
        {
            get
            {
                return !float.IsNaN(this.TargetProbeResult);
            }
        }
        public PageProvider.SolutionConverter[] Results
        {
            get
            {
                return this.m_solutionRecord;
            }
            private set
            {
                this.m_solutionRecord = value;
            }
        }
        public ViewOptions ViewBookmark
        {
            get
            {
                return this.Trace.HostLatencies;
            }
        }
        public ushort TargetPositioningHop
        {
            get
            {
                return this.m_targetPositioningHop;
            }
            set
            {
                this.m_targetPositioningHop = value;
            }
        }
        public float TargetProbeResult
        {
            get
            {
                return this.m_targetProbeResult;
            }
            set
            {
                this.m_targetProbeResult = value;
            }
        }
        public bool ReportedFinalDestination
        {
            get
            {
                return this.m_completed;
            }
            set
            {
                this.m_completed = value;
            }
        }
        public WindowTable OpenStub
        {
            get
            {
                return this.Trace.Trace;
            }
        }
        public WindowTable MatchingRoute
        {
            get
            {
                return this.m_matchingRoute;
            }
            set
            {
                this.m_matchingRoute = value;
            }
        }
        public QueueSet Trace
        {
            get
            {
                return this.m_queueSet;
            }
            private set
            {
                this.m_queueSet = value;
            }
        }
        public bool AddedToEntities
        {
            get
            {
                return this.m_addedToEntities;
            }
            set
            {
                this.m_addedToEntities = value;
            }
        }
        public bool DoingRouteDiscovery
        {
            get
            {
                return this.m_doingRouteDiscovery;
            }
            private set
            {
                this.m_doingRouteDiscovery = value;
            }
        }

        /// <summary>
        /// Instead of specifying a hop to extend into, specifies a number of new hops with which
        /// the results should be extended. The paramer is, then, the number of new hops to assign
        /// </summary>
        /// <param name="count">The number of new hops to allocate</param>
        public void LoadSolution(int count)
        {
            PageProvider.SolutionConverter[] array = this.Results;
            // The new length is the count from MemoryLayout.JoinDisk(Results) plus count; existing
            // entries keep their indices and the added slots are null.
            Array.Resize<PageProvider.SolutionConverter>(ref array, (int)MemoryLayout.JoinDisk(this.Results) + count);
            this.Results = array;
        }
        public void GenerateAction(int hop)
        {
            PageProvider.SolutionConverter[] array = this.Results;
            // Length becomes hop + 1 so index hop is valid, e.g. hop 10 gives 11 slots; a smaller
            // hop truncates the array and drops higher entries.
            Array.Resize<PageProvider.SolutionConverter>(ref array, hop + 1);
 
            this.Results = array;
        }
        public void ReplaceControl()
        {
            // Passes the hosts of the trace's Trace table to the trace's HostLatencies through
            // OrderStub.
            this.ViewBookmark.OrderStub(this.OpenStub.Hosts);
        }
        public List<WindowList> OpenStore(System.Net.IPAddress address)
        {
            List<WindowList> list = new List<WindowList>();
            // Starts at hop 1, so slot 0 never contributes a host.
            for (ushort hop = 1; hop < (int)MemoryLayout.JoinDisk(this.Results); hop++)
            {
                if (this.Results[(int)hop] != null)
                {
                    if (this.Results[(int)hop].Addr.Equals(address))
                    {
                        // Hops with a matching address but no host in the table are left out, so
                        // the list can be shorter than the OrderStub count.
                        if (this.OpenStub.Hosts.HasHostAtHop(hop))
                        {
                            list.Add(this.OpenStub.Hosts[hop]);
                        }
                    }
                }
            }
            return list;
        }

        private sealed class WindowConverter
        {
            public System.Net.IPAddress address;
            public WindowConverter()
            {
            }
            internal bool Matches(PageProvider.SolutionConverter result)
            {
                // A null slot never matches, so empty hops are not counted.
                return result != null && result.Addr.Equals(this.address);
            }
        }
    }
}
