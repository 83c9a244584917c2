using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// Serves as a bridge between the packet collector and the view:
    /// starts traces and assembles the incoming replies into routes.
    /// </summary>
    public class OptionsTree
    {
        /// <summary>
        /// Upper bound on _RecentRoutes, enforced in OpenStore.
        /// </summary>
        private const int MaxTracesPersist = 100;

        /// <summary>
        /// Keyed by trace start time in UTC. Entries are removed when a trace completes or is
        /// ignored.
        /// </summary>
        private ConcurrentDictionary<DateTime, PageProvider> _ActiveTraces = new ConcurrentDictionary<DateTime, PageProvider>();
        private bool _IsFirstTrace = true;
        private long _TraceCount;
        private bool _IsStopped;
        private DateTime _LastRouteValidation = DateTime.UtcNow;
        private int[] _LastRouteHosts;
        private DateTime _LastRouteTime;
        private readonly PaneTable _Model;
        private readonly Hosts _HostProvider;
        /// <summary>
        /// In order of most recent
        /// </summary>
        private readonly List<WindowTable> _RecentRoutes;
        private readonly ResourceEditor _TraceData;
        private readonly string _CollectorId;
        private readonly PartitionConverter _HostOverwrites;
        private readonly Func<TimeSpan> _TraceInterval;
        private readonly Func<CollectorStatus> _CollectorStatus;
        private readonly Func<CollectorSettings> _CollectorSettings;

        /// <summary>
        /// Invoked when a new trace is started.
        /// </summary>
        public DialogScope TraceStarted;

        /// <summary>
        /// Receives the result of a single hop of a trace.
        /// </summary>
        public EmulatorLoader HopResultReceived;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="model">The data model to use for storing trace results.</param>
        /// <param name="hostProvider">Provides host names and IP addresses.</param>
        /// <param name="traceColl">The global collection of recent routes</param>
        /// <param name="traceData">Sends the packets and stores the trace progress</param>
        /// <param name="collectorId">ID of the collector this instance is attached to</param>
        public OptionsTree(
            PaneTable model,
            Hosts hostProvider,
            List<WindowTable> traceColl,
            ResourceEditor traceData,
            string collectorId,
            PartitionConverter hostOverwrites,
            Func<TimeSpan> traceInterval,
            Func<CollectorStatus> collectorStatus,
            Func<CollectorSettings> collectorSettings,
            CancellationToken cancellationToken)
        {
            this._HostOverwrites = hostOverwrites;
            this._CollectorStatus = collectorStatus;
            this._TraceInterval = traceInterval;
            _RecentRoutes = traceColl;
            _Model = model;
            _TraceData = traceData;
            _CollectorId = collectorId;
            _CollectorSettings = collectorSettings;
            _HostProvider = hostProvider;
        }

        /// <summary>
        /// Invoked with the exception that was thrown.
        /// </summary>
        public event Action<Exception> JoinDisk;
        /// <summary>
        /// The event to subscribe to to receive results of completed traces.
        /// </summary>
        public event EventHandler<QueueSet> RemoveAspect;
        /// <summary>
        /// Receives completed traces together with whether a new route was created for them.
        /// </summary>
        public event PaneScope Allocate;

        /// <summary>
        /// Call this method to indicate that the tracing was stopped with the Stop button.
        /// </summary>
        public void OrderStub()
        {
            _IsStopped = true;
        }

        /// <summary>
        /// Creates a new trace instance with the given route, start time and interval.
        /// </summary>
        private QueueSet CreateTrace(WindowTable route, DateTime traceDateTime, TimeSpan traceInterval, bool forceNewTrace = false)
        {
            // Trace times must be UTC. They are the keys that replies are matched by.
            if (traceDateTime.Kind != DateTimeKind.Utc)
                throw new Exception(string.Format(MenuItemInfo.JoinDisk(62530), traceDateTime.Kind));

            // Only the first trace of this instance, or a forced one, is created with the first
            // flag set.
            QueueSet trace = new QueueSet(_IsFirstTrace | forceNewTrace, traceDateTime, traceInterval, route);
            _IsFirstTrace = false;
            // Trace numbers start at 1 and increase by one per created trace.
            trace.TraceNumber = ++_TraceCount;

            return trace;
        }

        /// <summary>
        /// Start tracing the host.
        /// </summary>
        public void UpdateFunction(TimeSpan interHopDelay, bool forceNewTrace, DateTime lastTraceDateTime)
        {
            try
            {
                CollectorSettings settings = this._CollectorSettings();

                bool longPause = false;
                // The time since lastTraceDateTime is checked against 10 s. When the check holds,
                // the new trace is created as forced.
                if (FileStream.JoinDisk(BuilderInfo.JoinDisk(DateTime.UtcNow, lastTraceDateTime), TimeSpan.FromSeconds(10d)))
                {
                    longPause = true;
                }

                PacketInformation[] packets;
                DateTime traceDateTime = DateTime.UtcNow;
                QueueSet trace;
                WindowTable completeSettings;
                WindowTable recentSettings = null;
                int mostRecentHopCount = 0;
                bool srcHopsCreatedNew = false;

                lock (_Model)
                {
                    WindowTable mostRecentCompleteSettings = null;

                    // Do we have any still-active trace requests (traces being collected)?
                    foreach (KeyValuePair<DateTime, PageProvider> traceIpsKvp in _ActiveTraces)
                    {
                        // Start hop count, in order of preference. First, one past the known
                        // destination hop of an active trace. Then one past the last hop of the
                        // newest complete sample set. Otherwise MaxHops + 1. For example, a
                        // destination at hop 12 gives 13 packets, and with MaxHops 30 and no
                        // history it gives 31.
                        if (traceIpsKvp.Value.SelectDockingPane)
                        {
                            mostRecentHopCount = traceIpsKvp.Value.TargetPositioningHop + 1;
                            break;
                        }
                    }

                    // If all traces were completed (either successfully or by user-abort),
                    // we need to start after the existing complete hops.
                    if (mostRecentHopCount == 0)
                    {
                        for (int i = _Model.SampleSets.Count - 1; i >= 0; i--)
                        {
                            if (mostRecentHopCount == 0)
                            {
                                if (_Model.SampleSets.DeployBitmap[i].Trace.IsComplete)
                                {
                                    mostRecentCompleteSettings = _Model.SampleSets.DeployBitmap[i].Trace;
                                    // One to add right after those (as we're continuing with the max hop at the last complete route)
                                    mostRecentHopCount = mostRecentCompleteSettings.Hosts.LastHopNumber + 1;
                                    break;
                                }
                            }
                        }

                        // No complete hosts so far?
                        if (mostRecentHopCount == 0)
                        {
                            mostRecentHopCount = settings.MaxHops + 1;
                        }
                    }

                    mostRecentHopCount = Math.Min(mostRecentHopCount, settings.MaxHops + 1);
                    // srcHopsCreatedNew is true only when the full MaxHops + 1 packets are sent,
                    // either because nothing was known or because the clamp at the line above
                    // applied.
                    srcHopsCreatedNew = (mostRecentHopCount == settings.MaxHops + 1);
                    // With no complete trace found, the newest sample set is still used as the
                    // starting route.
                    if (mostRecentCompleteSettings == null && _Model.SampleSets.Count > 0)
                    {
                        mostRecentCompleteSettings =
                            _Model.SampleSets.DeployBitmap[_Model.SampleSets.Count - 1].Trace;
                    }

                    if (mostRecentCompleteSettings != null)
                    {
                        recentSettings = mostRecentCompleteSettings;
                        completeSettings = WindowTable.RemoveAspect(recentSettings);
                    }
                    else
                    {
                        completeSettings = new WindowTable();
                    }
                    // Prepare a new trace
                    packets = PaneSite.JoinDisk(mostRecentHopCount);
                    trace = CreateTrace(completeSettings, traceDateTime, _TraceInterval(), forceNewTrace | longPause);
                }

                if (TraceStarted != null)
                {
                    TraceStarted(new GroupQueue() {
                        TraceDatime = trace.TraceDatime,
                        TraceInterval = trace.TraceInterval
                    });
                }
                // The trace is registered in _ActiveTraces before its packets are sent further
                // down. LoadSolution drops any reply whose trace time is not found there, so
                // registering after sending would lose replies that arrive quickly.
                _ActiveTraces.TryAdd(
                    trace.TraceDatime,
                    new PageProvider(trace, recentSettings, (ushort)(int)DockingPaneQueue.JoinDisk(packets), srcHopsCreatedNew));

                // When settings.InterHopDelay compares as zero, the caller's interHopDelay is
                // used.
                TimeSpan intervalBetweenHops = ProjectDesigner.JoinDisk(settings.InterHopDelay, TimeSpan.Zero) ? interHopDelay : settings.InterHopDelay;

                // create the packets
                for (ushort i = 0; i < (int)DockingPaneQueue.JoinDisk(packets); i++)
                {
                    // The loop index is the hop number of each packet.
                    PacketInformation packetInfo = new PacketInformation(_CollectorId, trace.TraceDatime, _HostProvider.TargetHost.IPAddress,
                        settings.PingTypeID, i, settings.PacketSize, settings.Timeout,
                        intervalBetweenHops, settings.TosDSCPHeaderByte, settings.GetCargoValue(), settings.AllowPacketFragmentation, settings.NetworkInterface) { GeneratorSettings = settings.PacketGenSettings };

                    packets[i] = packetInfo;
                }

                TimeSpan timeout = _TraceInterval();
                // Packet 0 becomes the target probe, and its reply is stored in Results[0], not as
                // hop 0. The array always has at least one element here as long as MaxHops is not
                // negative.
                packets[0].MakeTargetProbe(); // first packet, IP address unknown, just ping it

                // Send off our packets
                _TraceData.GenerateAction(packets); // send the packets away, non-blocking

                // Store this latest trace request in the persister, unless the collector is paused
                // or the tracing was stopped.
                if (_CollectorStatus() != CollectorStatus.Paused && (_IsStopped == false))
                {
                    TemplateDesigner stateInfo = ViewBookmark(isStartTrace: false);
                    stateInfo.MostRecentHopCount = mostRecentHopCount;
                    stateInfo.When += _TraceInterval().Ticks;
                    this._TraceData.OrderStub(stateInfo);
                }
            }
            catch (Exception ex)
            {
                JoinDisk(ex);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="isStartTrace"></param>
        /// <returns>A trace progress persister that can be used to save the state of the current trace for later continuation.</returns>
        public TemplateDesigner ViewBookmark(bool isStartTrace)
        {
            // ForcePausedTreshold is set to now plus three trace intervals. For example, a 2 s
            // interval puts it 6 s from now.
            return new TemplateDesigner()
            {
                IsStartTrace = isStartTrace,
                Callback = new PaneToken(UpdateFunction),
                CollectorID = this._CollectorId,
                TraceInterval = _TraceInterval(),
                MostRecentHopCount = PageProvider.PageSize,
                When = PcitureSettings.JoinDisk(),
                ForcePausedTreshold = ProjectProvider.JoinDisk(DateTime.UtcNow, TimeSpan.FromMilliseconds(_TraceInterval().TotalMilliseconds * 3d))
            };
        }

        private void OpenStub(PageProvider tracePackets, ushort hostsCount, ref List<GroupSettings> addedHops)
        {
            // Hop 0 is skipped because Results[0] is the target probe. A hop is reported again
            // only when its stored latency passes MenuFactory.UpdateFunction. A missing host gets
            // EmptyHost so the report has a host at that hop.
            for (ushort hopNum = 1; hopNum < hostsCount && hopNum < (int)MemoryLayout.JoinDisk(tracePackets.Results); hopNum++)
            {
                if (tracePackets.Results[hopNum] != null)
                {
                    if (MenuFactory.Allocate(tracePackets.Results[hopNum].LossRatio))
                    {
                        if (!tracePackets.ViewBookmark.ContainsKey(hopNum) ||
                            MenuFactory.UpdateFunction(tracePackets.ViewBookmark[hopNum]))
                        {
                            if (!tracePackets.OpenStub.Hosts.HasHostAtHop(hopNum))
                            {
                                tracePackets.OpenStub.Hosts.Set(hopNum, _HostProvider.EmptyHost);
                                tracePackets.ReplaceControl();
                            }

                            tracePackets.ViewBookmark[hopNum] = tracePackets.Results[hopNum].LossRatio;

                            // addedHops is created on first use and passed by ref, so the caller
                            // sees the new list. The hops are reported after the lock is released.
                            if (addedHops == null)
                                addedHops = new List<GroupSettings>();
                            addedHops.Add(new GroupSettings() { Key = hopNum, Value = tracePackets });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invoked from the parser collector thread with the results of one processed traceroute reply.
        /// It populates the partially downloaded trace with one more hop, and when all replies arrive,
        /// the trace is invoked as done.
        /// </summary>
        public void LoadSolution(PacketInformation packetInfo)
        {
            try
            {
                PageProvider tracePackets = null;

                List<GroupSettings> addedHops = null;

                ushort hopNum = packetInfo.Hop;
                float latency = packetInfo.IsTimeout ? MenuFactory.NotSet : packetInfo.Latency; // a timeout is the samples' "not set" (lost)
                bool traceComplete = true;

                QueueSet completeTrace = null;

                lock (_Model)
                {
                    // Replies are matched to their trace only by the trace start time, which is
                    // the key of _ActiveTraces. A reply whose trace was already completed or
                    // removed ends up here and is dropped with nothing reported.
                    if (!_ActiveTraces.TryGetValue(packetInfo.TraceDateTime, out tracePackets))
                        return; // we're in another trace, some race condition, ignore it !

                    // An ignored reply removes the whole trace, so every later reply for it is
                    // dropped too.
                    if (packetInfo.IsIgnore)
                    {
                        // ignore from outside (source IP leak protection)
                        _ActiveTraces.TryRemove(tracePackets.Trace.TraceDatime, out tracePackets);
                        return;
                    }

                    // 第一次回复
                    if (tracePackets.AddedToEntities == false)
                    {
                        // The trace is added to the sample sets only on its first accepted reply,
                        // and only once.
                        _Model.SampleSets.SaveSelection(tracePackets.Trace);
                        tracePackets.AddedToEntities = true;
                    }

                    // Once any packet of the trace is refused this stays true, and the route is
                    // never extended for this trace.
                    tracePackets.PacketsWereRefused |= packetInfo.IsNotParticipating;

                    // Results[0] holds the target probe and Results[n] holds hop n. A hop at or
                    // beyond Results' length is dropped without being reported.
                    if (packetInfo.IsTargetProbe)
                        tracePackets.Results[0] = new PageProvider.SolutionConverter { Addr = packetInfo.ReplyAddress, LossRatio = latency };
                    else if ((int)MemoryLayout.JoinDisk(tracePackets.Results) > packetInfo.Hop)
                        tracePackets.Results[packetInfo.Hop] = new PageProvider.SolutionConverter { Addr = packetInfo.ReplyAddress, LossRatio = latency };
                    else
                    {
                        // we've got just those beyond the max-hops set (destination IP was reached beforehand)
                        // packet not consumed
                        return;
                    }

                    if (packetInfo.IsTargetProbe)
                    {
                        // The ping packet have come
                        if (packetInfo.IsTargetIP)
                        {
                            tracePackets.TargetProbeResult = packetInfo.Latency;
                        }
                        else
                        {
                            // RTT is unknown, and the packet is known to be blocked.
                            tracePackets.TargetProbeResult = packetInfo.IsTimeout ? latency : MenuFactory.activeData;
                        }

                        // Once the destination hop is known, the probe latency is recorded for
                        // that hop, and the final report is for that hop rather than hop 0.
                        if (tracePackets.SelectDockingPane)
                        {
                            // The destination hop is already known, update its latency:
                            tracePackets.ViewBookmark[tracePackets.TargetPositioningHop] = tracePackets.TargetProbeResult;
                            hopNum = tracePackets.TargetPositioningHop;
                        }
                        else
                        {
                            // packet not consumed
                            traceComplete = false;
                        }
                    }
                    else if (packetInfo.IsTimeoutOrNotParticipating)
                    {
                        // Timeouts fill hops only up to tracePackets.JoinDisk. A host already
                        // stored at the hop is kept and only its latency is overwritten.
                        if (packetInfo.Hop <= tracePackets.JoinDisk)
                        {
                            // no replies, only update the route
                            if (!tracePackets.OpenStub.Hosts.HasHostAtHop(packetInfo.Hop)) // don't overwrite if the answer has already come!
                            {
                                tracePackets.OpenStub.Hosts.Set(packetInfo.Hop, _HostProvider.EmptyHost);
                                tracePackets.ReplaceControl();
                            }

                            tracePackets.ViewBookmark[packetInfo.Hop] = latency;
                        }
                        else
                        {
                            // packet not consumed - will be resolved by the destination or the last replying host!
                            traceComplete = false;
                        }
                    }
                    else
                    {
                        // A reply at hop tracePackets.JoinDisk also reports the earlier hops that
                        // have results but were not yet reported.
                        if (packetInfo.Hop == tracePackets.JoinDisk)
                            this.OpenStub(tracePackets, tracePackets.JoinDisk, ref addedHops);

                        if (packetInfo.IsTargetIP)
                        {
                            // but only if there are no gaps
                            int previousHopNum = 1;
                            // If the destination address already replied at a lower hop, this
                            // reply is not used as the destination, so only the lowest such hop
                            // counts.
                            while (previousHopNum < (int)MemoryLayout.JoinDisk(tracePackets.Results))
                            {
                                if (tracePackets.Results[previousHopNum] != null)
                                {
                                    if (tracePackets.Results[previousHopNum].Addr.Equals(packetInfo.TargetAddress))
                                    {
                                        // destination IP has been repeated before we've got all the hosts in the middle
                                        if (previousHopNum < packetInfo.Hop)
                                        {
                                            // packet not consumed
                                            traceComplete = false;
                                            break; // out of while
                                        }
                                    }
                                }

                                ++previousHopNum;
                            }

                            // We've already stored results beyond the destination hop, don't modify and consume the packet then!
                            if (traceComplete == false || packetInfo.Hop > tracePackets.TargetPositioningHop)
                            {
                                // A destination reply above the already known TargetPositioningHop
                                // is also left unconsumed, so through this branch the destination
                                // hop only ever moves down.
                                traceComplete = false;
                            }
                            else
                            {
                                tracePackets.TargetPositioningHop = packetInfo.Hop; // save the 1st ultimate hop
                                tracePackets.Trace.TargetPositionerResponded = true;

                                // Replace/Add the destination host
                                tracePackets.OpenStub.Hosts[packetInfo.Hop] = _HostProvider.TargetHost;
                                // Order matters. The target is set at this hop first, then removed
                                // from every other hop, and then the route is cut after this hop.
                                tracePackets.OpenStub.Hosts.RemoveHostsNotAtHop(_HostProvider.TargetHost, packetInfo.Hop);
                                // the trace went beyond this hop, remove dangling items:
                                tracePackets.OpenStub.Hosts.ShortenToHop(packetInfo.Hop);

                                if (tracePackets.DoingRouteDiscovery)
                                {
                                    GenerateAction(tracePackets);
                                }

                                tracePackets.ReplaceControl(); // UI

                                if (!tracePackets.UpdateFunction)
                                {
                                    traceComplete = false;
                                }
                                else
                                {
                                    // The destination hop takes the target probe's latency, not
                                    // the latency of this hop reply.
                                    tracePackets.ViewBookmark[packetInfo.Hop] = tracePackets.TargetProbeResult;
                                }
                            }
                        }
                        else // Not the traceroute destination IP:
                        {
                            // we have a host at hop already with this IP address
                            if (tracePackets.OpenStub.Hosts.HasHostAtHop(packetInfo.Hop) &&
                                tracePackets.OpenStub.Hosts[packetInfo.Hop].Allocate(packetInfo.ReplyAddress))
                            {
                                tracePackets.ViewBookmark[packetInfo.Hop] = packetInfo.Latency;
                            }
                            else
                            {
                                // compare hosts
                                RouteHosts newCopy = tracePackets.OpenStub.Hosts.Copy();
                                // The candidate host goes into a copy, so the live route is only
                                // changed once a stored route has been chosen.
                                newCopy[packetInfo.Hop] = new WindowList(string.Empty, packetInfo.ReplyAddress, PageInfo.pageHtml) { HostID = 1 };

                                // take the stored route that matches best and fill the blanks from it
                                WindowTable matchingRoute = ReplaceControl(newCopy);

                                // After adopting a matching route, the hop may already hold this
                                // address. Only when it does not is a host resolved and set.
                                if (matchingRoute != null)
                                {
                                    tracePackets.Trace.Trace = WindowTable.RemoveAspect(matchingRoute);
                                    tracePackets.ReplaceControl(); // UI
                                }

                                if (matchingRoute != null &&
                                    tracePackets.OpenStub.Hosts.TryGetHost(packetInfo.Hop, out WindowList nextHost) &&
                                    nextHost.Allocate(packetInfo.ReplyAddress))
                                {
                                    tracePackets.ViewBookmark[packetInfo.Hop] = packetInfo.Latency;
                                }
                                else
                                {
                                    // add the host
                                    List<WindowList> hops = tracePackets.OpenStore(packetInfo.ReplyAddress); // Use the IP address of the responder to get a host
                                    WindowList host = _HostProvider.GetOrAddHost(_HostOverwrites, string.Empty, packetInfo.ReplyAddress, string.Empty, hops);

                                    tracePackets.OpenStub.Hosts[packetInfo.Hop] = host;
                                    tracePackets.OpenStub.Hosts.RemoveHostsNotAtHop(host, packetInfo.Hop);

                                    tracePackets.ViewBookmark[packetInfo.Hop] = packetInfo.Latency;
                                    tracePackets.ReplaceControl(); // UI
                                }
                            }
                        }
                    }

                    // Runs before the completion check, so other active traces get this hop even
                    // if this trace finishes now.
                    UpdateOptions(tracePackets, packetInfo);

                    // if there are enough results then we're done!
                    if (tracePackets.Allocate)
                    {
                        bool validateRoute = false;

                        // With no destination hop known yet and a route that does not end at the
                        // target host, the route is taken as incomplete and probed further.
                        if (!tracePackets.SelectDockingPane && !tracePackets.RemoveAspect)
                        {
                            if (tracePackets.OpenStub.Hosts.LastHost != _HostProvider.TargetHost)
                            {
                                validateRoute = true;
                            }
                        }

                        if (!validateRoute)
                        {
                            if (!MenuFactory.Allocate(tracePackets.TargetProbeResult)
                                && !tracePackets.SelectDockingPane)
                            {
                                bool sameAsMatchingRoute = tracePackets.MatchingRoute?.Hosts.HasSameHosts(tracePackets.OpenStub.Hosts) == true;

                                // A route that matches neither the trace's MatchingRoute nor any
                                // recent route is probed further. A known route is only re-probed
                                // by the rate-limited check below.
                                if (!(sameAsMatchingRoute || (ReplaceControl(tracePackets.OpenStub.Hosts) != null)) && !tracePackets.RemoveAspect)
                                {
                                    validateRoute = true; // It's a new route, we cannot validate it from the stored routes.
                                }
                                else
                                {
                                    // Re-probing a known route happens at most once per 15 s of
                                    // trace time. It needs four traces, this one included, with
                                    // identical hosts in which the destination never responded.
                                    // _LastRouteValidation starts at construction time, so no
                                    // re-probe happens within the first 15 s.
                                    TimeSpan elapsedtime = BuilderInfo.JoinDisk(tracePackets.Trace.TraceDatime, _LastRouteValidation);
                                    if (elapsedtime.TotalSeconds >= 15d)
                                    {
                                        List<QueueSet> lastTraces = SaveSolution(tracePackets.Trace.TraceDatime, 4);
                                        if (lastTraces.Count >= 4)
                                        {
                                            if (lastTraces.All(t =>
                                                t.Trace.Hosts.HasSameHosts(tracePackets.OpenStub.Hosts) &&
                                                !t.TargetPositionerResponded))
                                            {
                                                if (!tracePackets.RemoveAspect)
                                                {
                                                    _LastRouteValidation = tracePackets.Trace.TraceDatime;

                                                    validateRoute = true; // + 4 same!
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (tracePackets.PacketsWereRefused)
                            validateRoute = false;

                        if (validateRoute && (int)MemoryLayout.JoinDisk(tracePackets.Results) < _CollectorSettings().MaxHops)
                        {
                            // we didn't traverse the whole route, send packets for the next hops
                            if (tracePackets.OpenStub.Hosts.LastHost == _HostProvider.TargetHost)
                            {
                                // The target host is taken off the end before extending, so it can
                                // be placed again at the hop where the destination actually
                                // answers.
                                tracePackets.OpenStub.Hosts.Remove(tracePackets.OpenStub.Hosts.LastHopNumber); // remove the last host if we repeat
                            }

                            // At most 5 further hops, numbered from the current Results length.
                            // For example, with MaxHops 30 and 12 results this sends hops 12 to
                            // 16. With 29 results it sends min(5, 2) = 2 packets, for hops 29 and
                            // 30.
                            int hopsRemaining = Math.Min(5, _CollectorSettings().MaxHops - (int)MemoryLayout.JoinDisk(tracePackets.Results) + 1);
                            PacketInformation[] nextHops = PaneSite.JoinDisk(hopsRemaining);
                            var settings = _CollectorSettings();
                            // These packets use settings.InterHopDelay as is. The zero fallback to
                            // the caller's delay applied in UpdateFunction is not applied here.
                            for (ushort h = 0; h < hopsRemaining; h++)
                            {
                                nextHops[h] = new PacketInformation(this._CollectorId, packetInfo.TraceDateTime, _HostProvider.TargetHost.IPAddress,
                                    settings.PingTypeID, (ushort)((int)MemoryLayout.JoinDisk(tracePackets.Results) + h), settings.PacketSize, settings.Timeout,
                                    settings.InterHopDelay, settings.TosDSCPHeaderByte, settings.GetCargoValue(), settings.AllowPacketFragmentation, settings.NetworkInterface) { GeneratorSettings = settings.PacketGenSettings };
                            }

                            tracePackets.LoadSolution(hopsRemaining);
                            _TraceData.GenerateAction(nextHops);
                        }
                        else
                        {
                            // In any case just save the trace to make a readable and traceable result of a traceroute

                            if (!tracePackets.SelectDockingPane) // this is not the case if the dst packet was already received
                            {
                                // Store the destination host at the last hop
                                tracePackets.Trace.TargetPositionerResponded = false;

                                // Without a destination reply, the destination is inferred. The
                                // last hop is reused if it already holds the target host,
                                // otherwise the target is appended one hop later.
                                // TargetPositionerResponded is set to false to mark this.
                                ushort dstHost;

                                if (tracePackets.OpenStub.Hosts.LastHost == _HostProvider.TargetHost)
                                {
                                    dstHost = tracePackets.OpenStub.Hosts.LastHopNumber;
                                }
                                else
                                {
                                    dstHost = (ushort)(tracePackets.OpenStub.Hosts.LastHopNumber + 1);
                                    tracePackets.OpenStub.Hosts.Set(dstHost, _HostProvider.TargetHost);
                                    tracePackets.ReplaceControl();
                                }
                                tracePackets.ViewBookmark[dstHost] = tracePackets.TargetProbeResult;
                                tracePackets.TargetPositioningHop = dstHost;

                                hopNum = dstHost;

                                traceComplete = true;
                            }

                            tracePackets.OpenStub.Hosts.FixDuplicateOrdering();
                            this.OpenStub(tracePackets, tracePackets.TargetPositioningHop, ref addedHops);

                            // Check if the route already exists
                            WindowTable matchingRoute = ReplaceControl(tracePackets.OpenStub.Hosts);
                            if (matchingRoute != null)
                            {
                                tracePackets.Trace.Trace = WindowTable.RemoveAspect(matchingRoute);
                                tracePackets.ReplaceControl(); // UI
                            }

                            // The trace keeps the route instance held by the model, not its own
                            // working copy. CreatedNewRoute records whether the model had to add
                            // it.
                            WindowTable routePrev = _Model.Routes.HandleMenu(tracePackets.OpenStub, out bool existingRoute);
                            tracePackets.CreatedNewRoute = !existingRoute;

                            // and save it in the trace:
                            tracePackets.Trace.Trace = routePrev;
                            tracePackets.Trace.IsComplete = true; // we've arrived, the trace got its route

                            _ActiveTraces.TryRemove(packetInfo.TraceDateTime, out _);

                            completeTrace = tracePackets.Trace;
                        }
                    }
                }

                // Hop reports and completion events are raised after leaving lock(_Model), so
                // handlers never run while the model is locked. The early returns inside the lock
                // report nothing.
                addedHops?.ForEach(JoinToolbox);

                if (completeTrace != null)
                {
                    OpenStore(completeTrace.Trace);

                    RemoveAspect?.Invoke(this, completeTrace);
                    Allocate?.Invoke(completeTrace, tracePackets.CreatedNewRoute);
                }

                // traceComplete is false for a reply that was stored but not consumed. In that
                // case no hop result is reported for it.
                if (traceComplete)
                    ClearMenuItem(tracePackets.Trace, hopNum);
            }
            catch (Exception ex)
            {
                JoinDisk(ex);
            }
        }

        /// <summary>
        /// Queued packets past the destination hop are removed before the destination packet is
        /// sent.
        /// </summary>
        private void GenerateAction(PageProvider tracePackets)
        {
            ushort dstHop = tracePackets.TargetPositioningHop;

            // Remove the packets beyond the destination hop:
            _TraceData.RemoveAspect(_CollectorId, tracePackets.Trace.TraceDatime, dstHop);

            tracePackets.GenerateAction(dstHop); // send a dst packet along
        }

        private WindowTable ReplaceControl(RouteHosts firstHops)
        {
            // The list comes from the constructor and may be shared beyond this instance, so every
            // access locks on the list itself.
            lock (_RecentRoutes)
            {
                WindowTable bestMatchingTrace = null;
                // A stored route is only chosen if it has strictly more responsive hosts than
                // firstHops. It returns null when none qualifies. On a tie the earlier list entry,
                // which is the older one, is kept.
                int bestMatchingScore = firstHops.ResponsiveHosts;

                foreach (WindowTable trace in _RecentRoutes)
                {
                    if (trace.Hosts.Matches(firstHops))
                    {
                        int nextIntersection = trace.Hosts.ResponsiveHosts;
                        if (nextIntersection > bestMatchingScore)
                        {
                            bestMatchingTrace = trace;
                            bestMatchingScore = nextIntersection;
                        }
                    }
                }

                return bestMatchingTrace;
            }
        }

        public void OpenStore(WindowTable newTrace)
        {
            lock (_RecentRoutes)
            {
                // move or add:
                if (_RecentRoutes.Count > 0)
                {
                    // Routes are compared by reference. The newest entry sits at the end, so if it
                    // is already last there is nothing to move.
                    if (_RecentRoutes[_RecentRoutes.Count - 1] == newTrace)
                        return;
                }

                for (int i = _RecentRoutes.Count - 2; i >= 0; i--) // skip the last one, tested separately.
                {
                    if (_RecentRoutes[i] == newTrace)
                    {
                        _RecentRoutes.RemoveAt(i);
                        break;
                    }
                }

                _RecentRoutes.Add(newTrace);

                // Oldest entries are dropped from the front to keep at most MaxTracesPersist
                // routes.
                while (_RecentRoutes.Count > OptionsTree.MaxTracesPersist)
                    _RecentRoutes.RemoveAt(0);
            }
        }

        /// <summary>
        /// Provides results from traceroutes up to the given time.
        /// </summary>
        /// <param name="completeTraceDateTime"></param>
        /// <param name="taken"></param>
        /// <returns>Returns a subset of the available traces, from completeTraceDateTime or earlier.</returns>
        private List<QueueSet> SaveSolution(DateTime completeTraceDateTime, int taken)
        {
            // Runs inside lock(_Model) from LoadSolution, and reads the sample sets without
            // locking itself. Active traces come first, newest first. Sample sets then fill up to
            // taken, so the result may hold fewer than taken.
            var sorted = _ActiveTraces
                .Where(kvp => MethodProvider.JoinDisk(kvp.Value.Trace.TraceDatime, completeTraceDateTime))
                .OrderByDescending((kvp) => kvp.Value.Trace.TraceDatime)
                .Take(taken);

            var asTraceList = sorted.Select(t => t.Value.Trace).ToList();
            for (int i = _Model.SampleSets.DeployBitmap.Count - 1; i >= 0; i--)
            {
                if (asTraceList.Count >= taken) // we have it all in the list, stop
                    break;

                QueueSet trace = _Model.SampleSets.DeployBitmap[i];

                if (MethodProvider.JoinDisk(trace.TraceDatime, completeTraceDateTime))
                {
                    QueueSet last = asTraceList.LastOrDefault();
                    if (last != null)
                    {
                        if (!MethodProvider.JoinDisk(trace.TraceDatime, last.TraceDatime)) // only those not already in the list
                            continue;
                    }
                    asTraceList.Add(trace);
                }
            }

            return asTraceList;
        }

        /// <summary>
        /// Add hosts discovered by this trace to the other running traces that have no result at that hop yet.
        /// </summary>
        private void UpdateOptions(PageProvider tracePackets, PacketInformation packetInfo)
        {
            // Only plain hop replies are shared. Destination and target-probe replies stay with
            // their own trace.
            if (!packetInfo.IsTargetIP && !packetInfo.IsTargetProbe)
            {
                foreach (PageProvider tracePackets2 in _ActiveTraces.Values)
                {
                    if (!ReferenceEquals(tracePackets2, tracePackets))
                    {
                        // if it has that hop and there is no result there then try update
                        if ((int)MemoryLayout.JoinDisk(tracePackets2.Results) > packetInfo.Hop && tracePackets2.Results[packetInfo.Hop] == null)
                        {
                            // A timeout only places EmptyHost in another trace below that trace's
                            // JoinDisk and never stores a host. The other trace's Results slot
                            // stays empty, so its own reply is still processed later.
                            if (packetInfo.IsTimeoutOrNotParticipating && !tracePackets2.OpenStub.Hosts.HasHostAtHop(packetInfo.Hop))
                            {
                                if (tracePackets2.JoinDisk > packetInfo.Hop)
                                {
                                    tracePackets2.OpenStub.Hosts[packetInfo.Hop] = _HostProvider.EmptyHost;
                                    tracePackets2.ReplaceControl();
                                }

                                continue;
                            }

                            bool safetoStore = true; // we'll test if it's safe
                            foreach (KeyValuePair<ushort, WindowList> kvp in tracePackets2.OpenStub.Hosts)
                            {
                                // Sharing is refused if the other trace has a host at this hop for
                                // a timeout reply. It is also refused if, at any hop, the two
                                // traces hold different hosts whose addresses both pass the Utils
                                // check.
                                if (kvp.Key == packetInfo.Hop && packetInfo.IsTimeoutOrNotParticipating)
                                {
                                    safetoStore = false;
                                    break;
                                }

                                if (tracePackets.OpenStub.Hosts.TryGetHost(kvp.Key, out WindowList host))
                                {
                                    if (host != kvp.Value && Utils.OptionsSettingsConfigToken.RemoveAspect(host.IPAddress) &&
                                        Utils.OptionsSettingsConfigToken.RemoveAspect(kvp.Value.IPAddress))
                                    {
                                        safetoStore = false; // the routes have different IP addresses at this hop
                                        break;
                                    }
                                }
                            }

                            // The host is not replaced when the other trace already has this
                            // address at the hop.
                            if (safetoStore &&
                                (!
                                  (
                                    tracePackets2.OpenStub.Hosts.HasHostAtHop(packetInfo.Hop) &&
                                    tracePackets2.OpenStub.Hosts[packetInfo.Hop] != null &&
                                    tracePackets2.OpenStub.Hosts[packetInfo.Hop].Allocate(packetInfo.ReplyAddress)
                                   )
                                 )
                               )
                            {
                                // Now safe to store
                                List<WindowList> hops = tracePackets2.OpenStore(packetInfo.ReplyAddress); // Use the IP address of the responder to get a host
                                WindowList host = _HostProvider.GetOrAddHost(_HostOverwrites, string.Empty, packetInfo.ReplyAddress, string.Empty, hops);

                                tracePackets2.OpenStub.Hosts[packetInfo.Hop] = host;
                                tracePackets2.ReplaceControl();
                                tracePackets2.OpenStub.Hosts.RemoveHostsNotAtHop(host, packetInfo.Hop); // in case of replacement
                                tracePackets2.ReplaceControl();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the result of one hop of a trace, with the route hosts when the route has changed.
        /// </summary>
        private void ClearMenuItem(QueueSet newValue, ushort hop)
        {
            // Nothing is reported without a subscriber, or when the trace has no host at the hop.
            if (HopResultReceived == null || !newValue.Trace.Hosts.HasHostAtHop(hop)) return;

            WindowList host = newValue.Trace.Hosts[hop];

            ActionStream satellite = new ActionStream(_CollectorId, host.HostID, newValue.TraceDatime);
            satellite.HopNumber = hop;
            satellite.TraceNumber = newValue.TraceNumber;
            satellite.TraceInterval = newValue.TraceInterval;
            satellite.TraceComplete = newValue.IsComplete;
            satellite.Latency = newValue.HostLatencies[hop];
            int[] hopIDs = newValue.Trace.Hosts.GetHostIDs();

            // Route host IDs are attached only when the trace time passes the check against
            // _LastRouteTime and the IDs differ from those last sent. This way an unchanged route
            // is not resent with every hop.
            if (ImageFactory.JoinDisk(newValue.TraceDatime, _LastRouteTime) && DeleteCommand(hopIDs))
            {
                satellite.RouteHosts = hopIDs;

                _LastRouteHosts = satellite.RouteHosts;
                _LastRouteTime = newValue.TraceDatime;
            }

            HopResultReceived(satellite);
        }

        private bool DeleteCommand(int[] hostArr)
        {
            // This returns false only when a previous array exists, the counts match, and every
            // element matches.
            if (_LastRouteHosts == null) return true;
            if ((int)ProjectEventArgs.JoinDisk(_LastRouteHosts) != (int)ProjectEventArgs.JoinDisk(hostArr)) return true;

            for (int i = 0; i < (int)ProjectEventArgs.JoinDisk(_LastRouteHosts); i++)
            {
                if (_LastRouteHosts[i] != hostArr[i]) return true;
            }

            return false;
        }

        /// <summary>
        /// Adapter so that the deferred hops can be passed to List.ForEach.
        /// </summary>
        private void JoinToolbox(GroupSettings addedHop)
        {
            ClearMenuItem(addedHop.Value.Trace, addedHop.Key);
        }

        /// <summary>
        /// Pairs a hop number with its trace, so the report can be made after lock(_Model) is
        /// released.
        /// </summary>
        private class GroupSettings
        {
            public ushort Key;
            public PageProvider Value;
        }
    }
}
