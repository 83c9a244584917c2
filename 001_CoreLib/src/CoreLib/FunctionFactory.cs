/*
 * Runs one collector session: it keeps a session object, in-memory entities and hosts, and,
 * outside Magneto mode, a route builder driven by an engine. Engine packet responses go to the
 * route builder, whose sample sets come back through BatchBuildRegistry into the session, while
 * host, trace and comment changes are re-raised as events stamped with CollectorID. Statistics and
 * chart queries combine pre-aggregated time buckets, built by UnregisterNetwork and tracked in
 * aggregationCache, with raw sample sets from the session and from Entities. The status moves from
 * Uninitialized to Paused through QuoteAssistant or RebuildBuilder, then between Running and
 * Paused, and ends at Closed through Close or Dispose. Entities, Hosts and aggregationCache double
 * as locks for the code that reads or rebuilds them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Net;
using System.Reactive.Linq;
using System.Net.Sockets;
using System.Globalization;
using Remoting;
using Seldevel;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.PacketGenerator;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using MagHubShared;
using MagHubShared.SessionSyncState;
using MagHubShared.Messaging.Messages;
using MagHubShared.Messaging.Messages.ClientMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;

namespace CoreLib
{
    /// <summary>
    /// The two modes split here: in Magneto mode no route builder or engine is created, so
    /// routeBuilder and engine stay null. Start, Pause, PauseAsync, Close, SetConfiguration and
    /// SetTraceInterval send messages through magnetoMessages in that mode, and through the engine
    /// in the others.
    /// </summary>
    [HasSurrogateType(typeof(Seldevel.Controller.CollectorProxy))]
    public class FunctionFactory : Remoting.RemotableService, Seldevel.Controller.ICollector
    {
        /// <summary>
        /// A non-null childUri replaces the SessionID the session field initializer generated, and
        /// a non-zero activeCancel sets HubSessionID. Otherwise the initial session keeps its own
        /// values.
        /// </summary>
        public FunctionFactory(EmulatorOptions context, ResourceEditor engine, IServerTransport transport, CollectorMode mode, string childUri = null, long activeCancel = 0)
            : base(transport, MenuItemInfo.JoinDisk(60478), false)
        {
            this.ass = mode;

            if (childUri != null)
                this.session.SessionID = childUri;
            if (activeCancel != 0)
                this.session.HubSessionID = activeCancel;

            this.context = context;
            // CollectorID has to be set here, before the route builder and the engine store are
            // created, because both receive it as their key.
            CollectorID = ContractID;

            // These host handlers are attached in every mode, so name resolution, creation and
            // updates reach subscribers even when no route builder exists.
            this.Hosts.HostNameChanged += new DockingPaneSite(OnHostNameResolved);
            this.Hosts.HostCreated += new System.Action<WindowList>(OnHostCreated);
            this.Hosts.HostUpdated += new AssistantQueue(OnHostUpdated);

            if (mode != CollectorMode.Magneto)
            {
                // The route builder gets three method groups (GetTraceInterval, GetStatus,
                // GetCollectorSettings), so it reads the current interval, status and settings
                // when it calls them rather than the values at construction. It also gets the
                // token that Close and Dispose cancel.
                this.RouteBuilder = new OptionsTree(Entities, Hosts, this.arw, engine, CollectorID, OpenStub, GetTraceInterval, GetStatus, GetCollectorSettings, this.cancellation.Token);
                // Every sample set the route builder emits through RemoveAspect is written into
                // the session by BatchBuildRegistry.
                this.RouteBuilder.RemoveAspect += new EventHandler<QueueSet>(BatchBuildRegistry);
                this.RouteBuilder.JoinDisk += new System.Action<Exception>(OnRouteBuilderException);
                this.RouteBuilder.TraceStarted += new DialogScope(OnNextTraceStarted);
                // Hop results from the route builder take the same path as any trace event:
                // DisableDockingPane stamps and forwards them.
                this.RouteBuilder.HopResultReceived += new EmulatorLoader(DisableDockingPane);
                this.RouteBuilder.Allocate += new PaneScope(OnRouteBuilderAllocate);

                this.engine = engine;
                // The engine keeps a store keyed by CollectorID. Packet responses go through
                // OnPacketResponse to the route builder, and engine exceptions become UINotice
                // messages. Close and Pause address the engine by the same CollectorID.
                engine.OpenStore(CollectorID, new ServerSerializer
                {
                    PacketResponseCallback = Packet => this.OnPacketResponse(Packet),
                    EngineContextExceptionCallback = Exception => this.OnEngineContextException(Exception)
                });
            }

            // Per-host event objects are added lazily by GetHostEvents and disposed in Dispose.
            this.hostEvents = new Dictionary<int, ActionEventArgs>();
        }

        private EmulatorOptions context;
        private ResourceEditor engine;
        private Dictionary<int, ActionEventArgs> hostEvents;
        /// <summary>
        /// One-shot timer created by UpdateTargetFromDns. Its callback disposes it and may create
        /// the next one. It is also disposed when dynamic DNS is switched off or the cancellation
        /// token fires.
        /// </summary>
        private Timer dnsRefreshTimer;
        private OptionsTree routeBuilder;
        /// <summary>
        /// Set by Pause, PauseAsync, Close and RebuildBuilder. GetDataTemporals uses it as a
        /// candidate end of the data range.
        /// </summary>
        private DateTime stoppedAt;
        /// <summary>
        /// While true, Start and UpdateComment throw RequiresImportToStartException.
        /// PersistEntities clears it only after persisting and aggregating complete without
        /// cancellation.
        /// </summary>
        private bool requiresImportToStart;
        /// <summary>
        /// Source of stored aggregation buckets. UnregisterNetwork does nothing while this is null,
        /// and the Allocate property needs it to be set before its first read.
        /// </summary>
        private PcitureFactory aggregateRequests;

        private ServerStream aggregateStream;

        private bool entireDataAggregationRequired;

        private string configurationID;
        private string sentinelID;
        private long hubSentinelID;
        private string magnetoID;
        /// <summary>
        /// Stays default until the first Start, which sets it to UtcNow, or until RebuildBuilder
        /// loads it from the stored session. It is the lower bound for aggregation, CSV export and
        /// statistics ranges.
        /// </summary>
        private DateTime firstStartedAt;
        private Seldevel.Controller.CollectorStatus status;

        /// <summary>
        /// Used as the capacity of arw, as the route count RebuildBuilder loads, and as the page
        /// size of EditToolbar.
        /// </summary>
        public const int arv = 100;

        public readonly CollectorMode ass;

        /// <summary>
        /// Created by ExtractAssembly. Magneto-mode Start, Pause, SetConfiguration and
        /// SetTraceInterval dereference it without a null check, so ExtractAssembly has to run
        /// before any of them in that mode.
        /// </summary>
        private BufferBlock<IMagnetoMessageForSession> magnetoMessages;

        /// <summary>
        /// The initial session carries a fresh SessionID. SelectDockingPane and CleanStub replace
        /// it, and every property below that reads the session reads whichever object is current.
        /// </summary>
        private AspectProvider session = new AssemblyStack { SessionID = ConnectionConverter.RemoveAspect() };

        public OptionsTree RouteBuilder
        {
            get { return this.routeBuilder; }
            private set { this.routeBuilder = value; }
        }

        public DateTime StoppedAt
        {
            get { return this.stoppedAt; }
            set { this.stoppedAt = value; }
        }

        public bool RequiresImportToStart
        {
            get { return this.requiresImportToStart; }
            set { this.requiresImportToStart = value; }
        }

        private readonly CollectorSettings settings = new CollectorSettings();
        public CollectorSettings RemoveAspect
        {
            get { return this.settings; }
        }

        public PcitureFactory AggregateRequests
        {
            get { return this.aggregateRequests; }
            set { this.aggregateRequests = value; }
        }

        /// <summary>
        /// The stream is created on first read under aggregateStreamLock, so concurrent first
        /// readers share one instance. It is keyed by the session DbID at that moment, and a later
        /// session swap does not refresh it.
        /// </summary>
        public ServerStream Allocate
        {
            get
            {
                lock (this.aggregateStreamLock)
                    return this.aggregateStream ?? (this.aggregateStream = this.AggregateRequests.SelectDockingPane(this.OrderStub.DbID));
            }
        }

        public bool EntireDataAggregationRequired
        {
            get { return this.entireDataAggregationRequired; }
            set { this.entireDataAggregationRequired = value; }
        }

        public AspectProvider OrderStub
        {
            get { return this.session; }
        }

        /// <summary>
        /// The three handlers are detached from the old session before the swap so the old object
        /// stops calling into this collector. Removing a newly built delegate works because
        /// delegate equality compares target and method. The old session's UpdateFunction runs
        /// before it is dropped. newSession must not be null, because the new handlers are attached
        /// to it without a check.
        /// </summary>
        public void SelectDockingPane(AspectProvider newSession)
        {
            if (this.session != null)
                this.session.RemoveAspect -= new System.Action(OnSessionChanged);
            if (this.session != null)
                this.session.Allocate -= new System.Action<QueueSet>(OnSampleSetAdded);
            if (this.session != null)
                this.session.JoinDisk -= new TreeNodeStack(OnMissingRouteDataDeleted);

            if (this.session != null)
                this.session.UpdateFunction();

            this.session = newSession;

            this.session.RemoveAspect += new System.Action(OnSessionChanged);
            this.session.Allocate += new System.Action<QueueSet>(OnSampleSetAdded);
            this.session.JoinDisk += new TreeNodeStack(OnMissingRouteDataDeleted);
        }

        /// <summary>
        /// Read through UpdateFunction each time, so the value follows the current session after
        /// SelectDockingPane or CleanStub.
        /// </summary>
        public string SessionID
        {
            get
            {
                return UpdateFunction();
            }
        }

        public string UpdateFunction()
        {
            return this.session.SessionID;
        }

        public long ViewBookmark
        {
            get
            {
                return this.session.HubSessionID;
            }
        }

        public PartitionConverter OpenStub
        {
            get
            {
                return this.context.DnsResolver;
            }
        }

        public string OriginalTarget
        {
            get
            {
                return this.session.OriginalTarget;
            }
        }

        public string CollectorID
        {
            get { return this.collectorID; }
            private set { this.collectorID = value; }
        }

        public string ConfigurationID
        {
            get { return this.configurationID; }
            private set { this.configurationID = value; }
        }

        public string SentinelID
        {
            get { return this.sentinelID; }
            set { this.sentinelID = value; }
        }

        public long HubSentinelID
        {
            get { return this.hubSentinelID; }
            set { this.hubSentinelID = value; }
        }

        public string MagnetoID
        {
            get { return this.magnetoID; }
            set { this.magnetoID = value; }
        }

        public DateTime FirstStartedAt
        {
            get { return this.firstStartedAt; }
            set { this.firstStartedAt = value; }
        }

        public Seldevel.Controller.CollectorStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        public Seldevel.Controller.CollectorStatus GetStatus()
        {
            return this.Status;
        }

        /// <summary>
        /// The Task-returning members here and below wrap the synchronous result in a completed
        /// task and do no work asynchronously.
        /// </summary>
        public Task<Seldevel.Controller.CollectorStatus> GetStatusAsync()
        {
            return Task.FromResult(GetStatus());
        }

        /// <summary>
        /// The checks run in this order. If context.DisableDockingPane() is true, the result is
        /// null. If SentinelID is empty, a fixed text from MenuItemInfo is returned. If
        /// context.CleanFunction() is false, the result is null. Otherwise the name of the first
        /// client sentinel entry matching SentinelID is returned, or PageInfo.pageHtml when none
        /// matches.
        /// </summary>
        public string GetSentinelName()
        {
            if (this.context.DisableDockingPane())
                return null;

            if (string.IsNullOrEmpty(this.SentinelID))
                return MenuItemInfo.JoinDisk(47780);

            if (this.context.CleanFunction())
            {
                var magHubClientSettings = this.context.SettingStorage.GetMagHubClientSettings();
                // Locks the settings object itself, so the lookup is serialised with other code
                // that locks the same instance.
                lock (magHubClientSettings)
                {
                    return magHubClientSettings.SentinelInfos.FirstOrDefault(IsCurrentSentinel)?.Name ?? PageInfo.pageHtml;
                }
            }
            else
                return null;
        }

        public Task<string> GetSentinelNameAsync()
        {
            return Task.FromResult(GetSentinelName());
        }

        /// <summary>
        /// True only while Running. ApplyEngineSettings uses it to decide whether the engine needs
        /// the new settings now.
        /// </summary>
        public bool LoadSolution
        {
            get { return this.Status == Seldevel.Controller.CollectorStatus.Running; }
        }

        /// <summary>
        /// Loads the configuration again on every call from the mode-dependent source in
        /// LoadServerConfiguration, so the name follows any change to ConfigurationID.
        /// </summary>
        public string GetConfigurationName()
        {
            return LoadServerConfiguration().Name;
        }

        public Task<string> GetConfigurationNameAsync()
        {
            return Task.FromResult(GetConfigurationName());
        }

        public string GetConfigurationID()
        {
            return this.ConfigurationID;
        }

        public Task<string> GetConfigurationIDAsync()
        {
            return Task.FromResult(GetConfigurationID());
        }

        public PaneTable Entities
        {
            get { return this.entities; }
            private set { this.entities = value; }
        }

        private PaneTable entities = new PaneTable();

        /// <summary>
        /// Holds up to arv recent routes. RebuildBuilder refills it from the stored session, and
        /// the same list instance is handed to the route builder at construction, so clearing and
        /// refilling it keeps that shared reference.
        /// </summary>
        public readonly List<WindowTable> arw = new List<WindowTable>(arv);

        private Seldevel.Model.Hosts hosts = new Seldevel.Model.Hosts();

        public Seldevel.Model.Hosts Hosts
        {
            get { return this.hosts; }
            private set { this.hosts = value; }
        }

        /// <summary> True when the collector runs a session on a sentinel for this Magneto controller. </summary>
        public bool JoinDisk => this.ass == CollectorMode.Magneto;

        /// <summary> True for an ad-hoc session (not kept). </summary>
        public bool HasAppMeta => this.OpenPlugin == SessionPersistenceMode.AdHoc;

        /// <summary>
        /// Null until Hosts has a target host, as set by QuoteAssistant. GenerateBuilder checks it
        /// before allowing Start.
        /// </summary>
        public WindowList GenerateAction => this.Hosts.TargetHost;

        Seldevel.Model.IHost ICollector.TargetHost => GenerateAction;

        public event Deployment HostHasAlertChanged;

        public event EmulatorLoader TraceHopEvent;

        public event ImageAttribute PersistenceModeChanged;

        public event PcitureType DynamicDnsModeChanged;

        public event TextFileToken ReplaceControl;

        public event FormInfo StatusChanged;

        /// <summary>
        /// Raised by RaiseStatusChanged with the collector itself as the second argument, before
        /// StatusChanged.
        /// </summary>
        public event Action<ICollectorStatusEventArgs, FunctionFactory> OpenStore;

        /// <summary>
        /// Raised by Close after the status has become Closed and before the collector disposes
        /// itself.
        /// </summary>
        public event Action<FunctionFactory> SaveSolution;

        public event PackageEventArgs CommentsChanged;

        public event ClientHelper TargetHostChanged;

        public event DockingPaneSite HostNameChanged;

        public event Action<FunctionFactory, WindowList> UpdateOptions;

        public event DialogScope ClearMenuItem;

        public event DatabaseService DeleteCommand;

        public event Action<Exception> JoinToolbox;

        public event AssistantDictionary ConfigurationChanged;

        public event ClientConverter TraceIntervalChanged;

        /// <summary>
        /// Carries plain message text from engine exceptions, refused packets, deleted route data
        /// and InsertEmulator.
        /// </summary>
        public event Action<string> UINotice;

        public TimeSpan TraceInterval
        {
            get { return this.traceInterval; }
            set { this.traceInterval = value; }
        }
        private TimeSpan traceInterval;

        public Task<TimeSpan> GetTraceIntervalAsync()
        {
            return Task.FromResult(TraceInterval);
        }

        public TimeSpan GetTraceInterval()
        {
            return TraceInterval;
        }

        /// <summary>
        /// Cancelled by Close outside Magneto mode and by Dispose. The route builder received its
        /// token, and UpdateTargetFromDns registers timer disposal on it.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Records the time range and bucket size already held in stored aggregation buckets. Its
        /// JoinDisk flag says whether that range is loaded. The object is also the monitor that
        /// UnregisterNetwork and HideOptions take, so a rebuild and an external cache update never
        /// overlap.
        /// </summary>
        private readonly QueueDictionary aggregationCache = new QueueDictionary();

        private readonly object aggregateStreamLock = new object();

        /// <summary>
        /// In Sentinel mode, host updates, new sample sets and comment changes each post true here
        /// as a change signal. The value carries no data and the result of Post is ignored. Dispose
        /// completes the block.
        /// </summary>
        public readonly BroadcastBlock<bool> aro = new BroadcastBlock<bool>(null, new DataflowBlockOptions() { BoundedCapacity = 1 });

        private string collectorID = string.Empty;

        /// <summary>
        /// Hosts without an entry read as having no alert.
        /// </summary>
        private readonly Dictionary<int, bool> hostAlerts = new Dictionary<int, bool>();

        /// <summary>
        /// Request history for EnsureSampleRangeLoaded, locked on itself while entries are removed
        /// and added.
        /// </summary>
        public List<TemplateStack> asv = new List<TemplateStack>();

        public void CleanXmlFile(Exception exception)
        {
            this.DeleteCommand?.Invoke(exception);
        }

        private void OnRouteBuilderAllocate(QueueSet sampleSet, bool flag)
        {
        }

        private void OnEngineContextException(Exception exception)
        {
            this.UINotice?.Invoke(exception.Message);
        }

        /// <summary>
        /// A refusal text is shown only when the packet timed out or the host did not take part and
        /// a message is attached. The packet reaches the route builder in every case.
        /// </summary>
        private void OnPacketResponse(PacketInformation packet)
        {
            if (packet.IsTimeoutOrNotParticipating)
            {
                if (packet.RefusedMessage != null)
                {
                    this.UINotice?.Invoke(packet.RefusedMessage);
                }
            }

            this.RouteBuilder.LoadSolution(packet);
        }

        /// <summary>
        /// Lets a caller learn whether the message reached anyone: false means no UINotice handler
        /// is attached.
        /// </summary>
        public bool InsertEmulator(string message)
        {
            if (this.UINotice != null)
            {
                this.UINotice(message);
                return true;
            }
            else
                return false;
        }

        private void OnHostCreated(WindowList host)
        {
            this.UpdateOptions?.Invoke(this, host);
        }

        /// <summary>
        /// Only hosts that already have a database row (DbID above zero) are written to the
        /// session. Hosts with DbID zero are skipped until they are stored.
        /// </summary>
        private void OnHostUpdated(WindowList host, long updateNumber)
        {
            if (host.DbID > 0)
                this.session.AllocateImage(host);

            if (this.ass == CollectorMode.Sentinel)
            { bool success = DataflowBlock.Post(this.aro, true); }
        }

        /// <summary>
        /// Updates for other sessions are ignored. When the current session is deleted, the
        /// collector switches to the shared BuilderAttribute._hopDataCollectionProcessor session
        /// object, and later reads such as SessionID and OpenPlugin come from it.
        /// </summary>
        public void CleanStub(ISessionPersistenceUpdateArgs args)
        {
            if (this.session != null)
            {
                lock (this.session)
                {
                    if (this.session.SessionID != args.SessionID)
                        return;

                    if (args.UpdateType == SessionPersistenceUpdateType.SessionDeleted)
                        this.session = BuilderAttribute._hopDataCollectionProcessor;
                }
            }
        }

        public bool HostHasAlert(int hostID)
        {
            bool hasAlert;
            this.hostAlerts.TryGetValue(hostID, out hasAlert);
            return hasAlert;
        }

        /// <summary>
        /// The event fires on the first value stored for a host and on every later change. For
        /// example, SetHostHasAlert(5, false) on a new host stores false and raises once, a second
        /// (5, false) does nothing, and (5, true) raises again.
        /// </summary>
        public void SetHostHasAlert(int hostID, bool hasAlert)
        {
            bool wasAlert;
            if (!this.hostAlerts.TryGetValue(hostID, out wasAlert) || (wasAlert != hasAlert))
            {
                this.hostAlerts[hostID] = hasAlert;
                this.HostHasAlertChanged?.Invoke(new HostHasAlertChangedArgs { HostID = hostID, HasAlert = hasAlert});
            }
        }

        /// <summary>
        /// Creates one events object per host on first request and returns the same one afterwards,
        /// built on this service's Transport. OnHostNameResolved and DisableDockingPane feed only
        /// hosts that already have such an object.
        /// </summary>
        public Seldevel.Controller.IHostEvents GetHostEvents(int hostID)
        {
            ActionEventArgs collectorHostEvents;
            this.hostEvents.TryGetValue(hostID, out collectorHostEvents);

            if (collectorHostEvents == null)
            {
                collectorHostEvents = new ActionEventArgs(hostID, Transport);
                this.hostEvents[hostID] = collectorHostEvents;
            }

            return collectorHostEvents;
        }

        /// <summary>
        /// Called by Hosts with an ID that GetHost must resolve to a WindowList, because the cast
        /// throws otherwise. A stored host is re-saved to the session, CollectorID is stamped on
        /// the args before any subscriber sees them, and the per-host object is notified before the
        /// collector-wide event.
        /// </summary>
        private void OnHostNameResolved(IHostNameResolutionArgs args)
        {
            var host = (WindowList)GetHost(args.HostID);

            if (host.DbID > 0)
                this.session.AllocateImage(host);

            args.CollectorID = CollectorID;

            ActionEventArgs collectorHostEvents;
            if (this.hostEvents.TryGetValue(args.HostID, out collectorHostEvents))
                collectorHostEvents.OrderStub(args);

            this.HostNameChanged?.Invoke(args);
        }

        /// <summary>
        /// Each hop result is stamped with CollectorID, passed to the host's events object if one
        /// exists, and raised as TraceHopEvent. ReplaceControl is raised as well when the trace is
        /// complete. Any exception from these steps goes to DeleteCommand and is not thrown back to
        /// the route builder.
        /// </summary>
        public void DisableDockingPane(ITraceEventArgs args)
        {
            try
            {
                args.CollectorID = CollectorID;

                ActionEventArgs collectorHostEvents;
                if (this.hostEvents.TryGetValue(args.HostID, out collectorHostEvents))
                    collectorHostEvents.Allocate(args);

                this.TraceHopEvent?.Invoke(args);

                if (args.TraceComplete)
                    this.ReplaceControl?.Invoke(args);
            }
            catch (Exception e)
            { this.DeleteCommand(e); }
        }

        private void OnSampleSetAdded(QueueSet sampleSet)
        {
            if (this.ass == CollectorMode.Sentinel)
            { bool success = DataflowBlock.Post(this.aro, true); }
        }

        /// <summary>
        /// Any change the session reports is passed to the context together with this collector.
        /// </summary>
        private void OnSessionChanged()
        {
            context.UncheckImage(this);
        }

        /// <summary>
        /// Folds a run of sample sets into one bucket for one host. A non-negative latency counts
        /// as sent and updates average, minimum and maximum. A negative value for which
        /// MenuFactory.RemoveAspect holds counts as sent and lost, and one for which
        /// MenuFactory.ViewBookmark holds marks the bucket as non-participating. Jitter is the mean
        /// absolute change between consecutive latencies.
        /// </summary>
        private Icon AggregateHostStats(IEnumerable<QueueSet> sampleSets, WindowList host, DateTime timestamp)
        {
            var result = new Icon(timestamp)
            {
                HostDbID = host.DbID
            };

            // A prevStartTicks of -1 means there is no previous latency. When the sets arrive as
            // an ArraySegment with an offset, the element just before the segment seeds it and
            // counts toward num, so the first change spans the segment boundary. For example,
            // offset 5 reads Array[4].
            float prevStartTicks = -1;
            var num = 0;
            var changeCount = 0d;

            if (sampleSets is ArraySegment<QueueSet>)
            {
                var first = (ArraySegment<QueueSet>)sampleSets;
                if (first.Offset > 0)
                {
                    if (!first.Array[first.Offset - 1].RemoveAspect(host, out prevStartTicks))
                        prevStartTicks = -1;

                    if (prevStartTicks >= 0)
                        num++;
                }
            }

            foreach (var sampleSet in sampleSets)
            {
                float averageT;
                if (!sampleSet.RemoveAspect(host, out averageT))
                    averageT = MenuFactory.activeData;

                result.HasStartStop |= sampleSet.IsStartTrace;

                if (averageT >= 0)
                {
                    result.SentCount++;

                    // Running mean with result.JoinDisk as the count after the increment. For
                    // example, an average of 10 over one value plus a new 20 gives (10 × 1 + 20) /
                    // 2 = 15.
                    result.LatencyAverage = ((result.LatencyAverage * (result.JoinDisk - 1)) + averageT) / (result.JoinDisk);
                    // Minimum and maximum use -1 as unset, so the first value always replaces
                    // them.
                    if (result.LatencyMaximum == -1 || result.LatencyMaximum < averageT)
                        result.LatencyMaximum = averageT;
                    if (result.LatencyMinimum == -1 || result.LatencyMinimum > averageT)
                        result.LatencyMinimum = averageT;

                    num++;

                    // The change is added only when MenuFactory.SelectDockingPane rejects the
                    // previous value, so a missing or marked predecessor contributes no
                    // difference.
                    if (!MenuFactory.SelectDockingPane(prevStartTicks))
                        changeCount += Math.Abs(prevStartTicks - averageT);
                }
                else if (MenuFactory.RemoveAspect(averageT))
                {
                    result.SentCount++;
                    result.LostCount++;
                }
                else if (MenuFactory.ViewBookmark(averageT))
                    result.HasNonParticipating = true;

                // Updated for every set, including lost or missing ones, so the next difference is
                // always measured against the immediately preceding set.
                prevStartTicks = averageT;
            }

            // The divisor is one less than the count of values. For example, if changeCount
            // gathers |14 − 10| and |11 − 14| = 7 with num = 3, Jitter is 7 / 2 = 3.5. A single
            // value or none gives 0.
            if (num > 0)
            {
                var countMinusOne = num - 1;
                if (countMinusOne > 0)
                    result.Jitter = Convert.ToSingle(changeCount / countMinusOne);
                else
                    result.Jitter = 0;
            }
            else
                result.Jitter = 0;

            return result;
        }

        /// <summary>
        /// Holds the same monitor as UnregisterNetwork, so the cache is never altered in the middle
        /// of a rebuild.
        /// </summary>
        public void HideOptions(QueueDictionary cache)
        {
            lock (this.aggregationCache)
            {
                this.aggregationCache.RemoveAspect(cache);
            }
        }

        /// <summary>
        /// Builds stored aggregation buckets covering FirstStartedAt up to the newest complete
        /// stored sample set, and skips any range the cache already holds. Each missing bucket is
        /// loaded from the session, aggregated per host and passed to AggregateRequests.OrderStub.
        /// The cache range is then widened. The method returns without work when no
        /// AggregateRequests is set or when another call holds the cache monitor.
        /// </summary>
        public void UnregisterNetwork(ProgressInfo progress = null)
        {
            if (this.AggregateRequests == null)
                return;
            // TryEnter does not block: a concurrent call returns at once instead of queuing a
            // second rebuild. The finally block below releases the monitor for every return inside
            // the try.
            if (!System.Threading.Monitor.TryEnter(this.aggregationCache))
                return;
            try 
            {
                progress?.UpdateProgress(0f, MenuItemInfo.JoinDisk(59064));

                // On the first pass the range already stored for this session is loaded into the
                // cache, if there is one.
                if (!this.aggregationCache.JoinDisk)
                {
                    var result = this.AggregateRequests.Allocate(this.OrderStub.DbID);
                    if (result != null)
                        this.aggregationCache.RemoveAspect(result);
                }

                var cacheBucketSize = this.RemoveAspect.AggregationBucketSize;
                // When PageManager.JoinDisk holds for the stored and the configured bucket sizes,
                // AggregateRequests.JoinDisk is called for the session and the cache flag is
                // cleared. Everything below then takes the full-range path with the configured
                // size.
                if (this.aggregationCache.JoinDisk)
                {
                    if (PageManager.JoinDisk(this.aggregationCache.BucketSize, cacheBucketSize))
                    {
                        this.AggregateRequests.JoinDisk(this.OrderStub.DbID);
                        this.aggregationCache.JoinDisk = false;
                    }
                }

                // Both bounds start at FirstStartedAt aligned to the bucket size. The upper bound
                // only moves forward in the scan below.
                var fromDateBoundary = Utils.PluginListConfigToken.RemoveAspect(FirstStartedAt, cacheBucketSize);
                var toDateBoundary = fromDateBoundary;

                if (Status == Seldevel.Controller.CollectorStatus.Closed)
                    return;

                // Under the Entities lock, the scan starts at the set at or just before the cached
                // end and runs forward. It stops at the first set that is incomplete or not yet
                // stored (DbID 0), so the upper bound covers only the unbroken run of finished,
                // saved sets.
                lock (this.Entities)
                {
                    var fromSampleSetIndex = 0;
                    if (this.aggregationCache.JoinDisk)
                    {
                        // The result is read like List.BinarySearch: a negative value is the
                        // complement of the insertion point, and one step back gives the set
                        // before it. For example, an end between sets 3 and 4 returns ~4, which
                        // becomes 4 and then 3.
                        fromSampleSetIndex = this.Entities.SampleSets.DisableDockingPane(this.aggregationCache.AggregationEnd);
                        if (fromSampleSetIndex < 0)
                        {
                            fromSampleSetIndex = ~fromSampleSetIndex;
                            if (fromSampleSetIndex > 0)
                                fromSampleSetIndex--;
                        }
                    }

                    for (var i = fromSampleSetIndex; i < this.Entities.SampleSets.Count; ++i)
                    {
                        var set = this.Entities.SampleSets.DeployBitmap[i];
                        if ((!set.IsComplete) ||
                            (set.DbID == 0))
                            break;
                        if (toDateBoundary < set.TraceDatime)
                            toDateBoundary = set.TraceDatime;
                    }

                    toDateBoundary = ConnectionManager.JoinDisk(Utils.PluginListConfigToken.RemoveAspect(toDateBoundary, cacheBucketSize), cacheBucketSize);
                }

                // When BuilderInfo.JoinDisk gives a negative span between the bounds, there is
                // nothing to aggregate.
                if (BuilderInfo.JoinDisk(toDateBoundary, fromDateBoundary) < TimeSpan.Zero)
                    return;

                DateTime[] missingDateTimes;
                if (!this.aggregationCache.JoinDisk)
                {
                    // Full path. The bucket count is the span in seconds divided by the bucket
                    // length, truncated, and the array has one more slot so both ends are
                    // included. For example, a 3600-second span with 900-second buckets gives 4,
                    // and five start times 0, 15, 30, 45 and 60 minutes after the lower bound.
                    var cacheBucketCount = (int)(BuilderInfo.JoinDisk(toDateBoundary, fromDateBoundary).TotalSeconds / cacheBucketSize.TotalSeconds);
                    missingDateTimes = new DateTime[cacheBucketCount + 1];
                    int i = 0;
                    for (var dt = fromDateBoundary; dt <= toDateBoundary; dt += cacheBucketSize)
                    {
                        missingDateTimes[i++] = dt;
                    }
                }
                else
                {
                    // Incremental path. Only buckets before the cached start and after the cached
                    // end are collected. The set removes duplicates, and the descending sort puts
                    // the newest buckets first.
                    var missingTimes = new HashSet<DateTime>();

                    if (fromDateBoundary < this.aggregationCache.AggregationStart)
                    {
                        for (var dt = fromDateBoundary; dt < this.aggregationCache.AggregationStart; dt += cacheBucketSize)
                        {
                            var wasNew = missingTimes.Add(dt);
                        }
                    }

                    if (toDateBoundary > this.aggregationCache.AggregationEnd)
                    {
                        for (var dt = ProjectProvider.JoinDisk(this.aggregationCache.AggregationEnd, cacheBucketSize); dt <= toDateBoundary; dt += cacheBucketSize)
                        {
                            var wasNew = missingTimes.Add(dt);
                        }
                    }

                    missingDateTimes = missingTimes.ToArray();
                    Array.Sort(missingDateTimes, Comparer<DateTime>.Create((a, b) => b.CompareTo(a)));
                }

                if (missingDateTimes.Length == 0)
                    return;

                // Host IDs are taken once, so every bucket compares against the same host list
                // when finding hosts without data.
                var hostDbIDs = this.Hosts.GetHostDbIDs();

                var totalOperations = missingDateTimes.Length;
                var completedOperations = 0f;
                var lastReportedProgress = 0f;
                // completedOperations and lastReportedProgress are shared by all parallel workers
                // and change only under this lock.
                object progressLock = new object();

                if (progress != null)
                    progress.TotalOperations = totalOperations;

                if (Status == Seldevel.Controller.CollectorStatus.Closed)
                    return;

                // Buckets are independent. Each worker loads into its own PaneTable, so workers
                // share no entity table. A worker stops the loop when the collector closes or the
                // progress token is cancelled, and started workers finish their current bucket.
                var cacheResult = Parallel.ForEach(missingDateTimes, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, (currDateTime, loopState) =>
                {
                    if (this.Status == Seldevel.Controller.CollectorStatus.Closed ||
                        (progress?.CancelTokenSource.IsCancellationRequested ?? false))
                    {
                        loopState.Stop();
                        return;
                    }

                    // A DateTime.MinValue slot is skipped and is not counted toward progress.
                    if (currDateTime > DateTime.MinValue)
                    {
                        var hubDBHosts = new PaneTable();
                        var currDateTimeUpper = ProjectProvider.JoinDisk(currDateTime, cacheBucketSize);
                        var sampleSets = this.OrderStub.OpenStore(hubDBHosts, this.Hosts, currDateTime, currDateTimeUpper);
                        if (sampleSets.Any())
                        {
                            // The hosts for a bucket are the distinct hosts on the routes of its
                            // sample sets, so hosts missing from those routes get no stats entry
                            // here.
                            var hosts = sampleSets
                                .GroupBy(s => s.Trace)
                                .Select(g => g.Key)
                                .SelectMany(tb => tb.Hosts.GetHosts())
                                .Distinct();

                            var stats = hosts
                                .Select(host => this.AggregateHostStats(sampleSets, host, currDateTime))
                                .ToList();

                            // Known hosts with no data in this bucket are passed along separately
                            // from the computed stats.
                            var missingHosts = hostDbIDs.Except(hosts.Select(h => h.DbID));

                            this.AggregateRequests.OrderStub(this.OrderStub.DbID, currDateTime, cacheBucketSize, stats.ToArray(), missingHosts);
                        }

                        lock (progressLock)
                        {
                            completedOperations++;
                            var currentProgress = completedOperations / totalOperations;
                            // Progress is reported only after it has moved by at least 1 percent,
                            // scaled to 0 to 100. For example, with 200 buckets it is reported on
                            // every second completed bucket.
                            if (currentProgress - lastReportedProgress >= 0.01f)
                            {
                                lastReportedProgress = currentProgress;
                                if (progress != null)
                                {
                                    progress.CompletedOperations = completedOperations;
                                    progress.UpdateProgress(lastReportedProgress * 100f, PageInfo.pageHtml);
                                }
                            }
                        }
                    }
                });

                // A closed or cancelled run keeps no partial result: the stored buckets are
                // removed through AggregateRequests.JoinDisk and the cache is marked empty, so the
                // next run starts over on the full range.
                if ((this.Status == Seldevel.Controller.CollectorStatus.Closed) ||
                    (progress?.CancelTokenSource.IsCancellationRequested ?? false))
                {
                    this.AggregateRequests.JoinDisk(this.OrderStub.DbID);
                    this.aggregationCache.JoinDisk = false;
                    return;
                }

                var missingRangeStart = this.aggregationCache.AggregationStart;
                var missingRangeEnd = this.aggregationCache.AggregationEnd;

                // The full path produced an ascending array, so First is the earliest bucket. The
                // incremental path sorted descending, so Last is the earliest and First the
                // latest, and each widens the cached range only if it lies outside it.
                if (!this.aggregationCache.JoinDisk)
                {
                    missingRangeStart = missingDateTimes.First();
                    missingRangeEnd = missingDateTimes.Last();
                }
                else
                {
                    if (missingDateTimes.Last() < this.aggregationCache.AggregationStart)
                        missingRangeStart = missingDateTimes.Last();
                    if (missingDateTimes.First() > this.aggregationCache.AggregationEnd)
                        missingRangeEnd = missingDateTimes.First();
                }

                // The new range and bucket size are passed to the cache through RemoveAspect.
                this.aggregationCache.RemoveAspect(new QueueDictionary
                {
                    AggregationStart = missingRangeStart,
                    AggregationEnd = missingRangeEnd,
                    BucketSize = cacheBucketSize
                });
            }
            finally
            {
                System.Threading.Monitor.Exit(this.aggregationCache);
            }
        }

        /// <summary>
        /// Writes an updated sample set to the session unless the collector is closed.
        /// </summary>
        public void DeployBitmap(object sender, QueueSet sampleSet, long updateNumber)
        {
            if (this.session != null)
            {
                if (this.Status != Seldevel.Controller.CollectorStatus.Closed)
                    this.session.IncreaseConfig(sampleSet, Entities, Hosts, updateNumber);
            }
        }

        /// <summary>
        /// Handles each new sample set from the route builder. After it is written, an ad-hoc
        /// session switches to PersistLocally once it has run longer than the configured threshold.
        /// For example, with a 60-minute threshold the switch happens on the first set after 60
        /// minutes. Later sets find the mode already changed, so PersistenceModeChanged fires once.
        /// </summary>
        public void BatchBuildRegistry(object sender, QueueSet sampleSet)
        {
            if (this.session != null)
            {
                this.session.ReplaceVector(sampleSet, Entities, Hosts);

                if (this.OpenPlugin == SessionPersistenceMode.AdHoc)
                {
                    var settings = this.context.SettingStorage.GetServerSettings().AdHocSettings;
                    if (settings.PersistAdHocsOverTime)
                    {
                        if ((BuilderInfo.JoinDisk(DateTime.UtcNow, this.FirstStartedAt)) > TimeSpan.FromMinutes(settings.PersistTimeThresholdMinutes))
                        {
                            var result = this.SetPersistenceMode(SessionPersistenceMode.PersistLocally);
                        }
                    }
                }
            }
        }

        public void CloseProject(WindowTable route)
        { this.session?.CleanXmlFile(route, Entities, Hosts); }

        /// <summary>
        /// A DateTime.MinValue end time throws. Stored buckets are used when the cache is loaded
        /// and a point spans at least half a bucket (ticksPerPoint × 2 ≥ bucket ticks). For
        /// example, 5-minute buckets qualify for points of 2.5 minutes or more. Otherwise points
        /// are built from raw sample sets by MenuItemType.JoinDisk.
        /// </summary>
        public IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint, bool includeJitter)
        {
            if (endTime == DateTime.MinValue)
                throw new Exception(string.Format(MenuItemInfo.JoinDisk(59101), endTime));

            if ((this.aggregationCache.JoinDisk) &&
                ((ticksPerPoint * cacheBucketToTimePointMinimumMultiplier) >= this.aggregationCache.BucketSize.Ticks))
            {
                var hubHost = this.Hosts.GetHostByHostID(hostID);
                var hubHostQueryStat = this.Allocate.Allocate(hubHost.DbID, startTime, endTime);
                var dataPoints = new List<IDataPointBucket>(hubHostQueryStat.Count);
                foreach (var hubHostStat in Utils.TextFileInvokerConfigToken.JoinDisk<VectorType>(hubHostQueryStat))
                {
                    // Points are numbered by counting back from endTime. For example, a bucket 10
                    // minutes before endTime with 2-minute points gets unit 5, because the
                    // fraction is truncated by the int cast.
                    var p1 = (float)BuilderInfo.JoinDisk(endTime, hubHostStat.Timestamp).Ticks;
                    var unit = p1 / (float)ticksPerPoint;
                    // FirstLatency is filled from LatencyAverage as well, and the sent and lost
                    // counts are narrowed to short.
                    dataPoints.Add(new ToolbarFactory
                    {
                        UnitNumber = (int)unit,
                        Period = this.aggregationCache.BucketSize.Ticks,
                        IsStartTrace = hubHostStat.HasStartStop,
                        HasNotParticipating = hubHostStat.HasNonParticipating,
                        AverageLatency = hubHostStat.LatencyAverage,
                        FirstLatency = hubHostStat.LatencyAverage,
                        LatencyMinimum = hubHostStat.LatencyMinimum,
                        LatencyMaximum = hubHostStat.LatencyMaximum,
                        LatencyCount = (short)hubHostStat.SentCount,
                        LostPacketCount = (short)hubHostStat.LostCount,
                        Jitter = hubHostStat.Jitter
                    });
                }

                return new AddinStack(dataPoints);
            }

            return MenuItemType.JoinDisk(this, this.Entities, hostID, startTime, endTime, ticksPerPoint, includeJitter);
        }

        public Task<SessionPersistenceMode> GetPersistenceModeAsync()
        {
            return Task.FromResult(OpenPlugin);
        }

        public SessionPersistenceMode GetPersistenceMode()
        {
            return OpenPlugin;
        }

        public SessionPersistenceMode OpenPlugin
        {
            get { return this.session.PersistenceMode; }
        }

        /// <summary>
        /// The session is changed and the event raised only when the mode actually differs. The
        /// returned task is already complete.
        /// </summary>
        public Task SetPersistenceMode(SessionPersistenceMode newMode)
        {
            SessionPersistenceMode oldMode = this.session.PersistenceMode;
            if (oldMode != newMode)
            {
                this.session.SaveSelection(newMode);
                this.PersistenceModeChanged?.Invoke(new SessionPersistenceModeChangedEventArgs {OldMode = oldMode, NewMode = newMode});
            }

            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// When ComponentEventArgs.JoinDisk holds for the context's effective mode, Auto is
        /// reported whatever the session stores. Start and the DNS timer decide by this value.
        /// </summary>
        public DynamicDnsMode FreeServer()
        {
            if (ComponentEventArgs.JoinDisk(this.context.EffectiveMode))
                return DynamicDnsMode.Auto;

            return this.session.DynamicDnsMode;
        }

        /// <summary>
        /// Compares against the session's stored mode, not the reported one from FreeServer.
        /// Switching to Auto while Running starts a background resolve, which also restarts the
        /// refresh timer. Switching to Off disposes the timer, which ends the refresh chain.
        /// </summary>
        public void SetDynamicDnsMode(DynamicDnsMode newMode)
        {
            var oldMode = this.session.DynamicDnsMode;
            if (oldMode != newMode)
            {
                this.session.PrintOutline(newMode);
                this.DynamicDnsModeChanged?.Invoke(new SessionDynamicDnsModeChangedEventArgs {OldMode = oldMode, NewMode = newMode});
                if (this.Status == CollectorStatus.Running && newMode == DynamicDnsMode.Auto)
                {
                    if (this.HasTargetHostname)
                    {
                        var success = Task.Run(() => this.ResolveTargetHostname());
                    }
                }
                if (newMode == DynamicDnsMode.Off)
                {
                    if (this.dnsRefreshTimer != null)
                    {
                        this.dnsRefreshTimer.Dispose();
                        this.dnsRefreshTimer = null;
                    }
                }
            }
        }

        public class TemplateStack
        {
            public DateTime LoadedTo { get; set; }
            public DateTime DateRequested { get; set; }
        }

        /// <summary>
        /// Does nothing while there is no session. The history list drops every entry for which
        /// MethodProvider.JoinDisk holds against startTime and then records this request. The
        /// session then loads the range into Entities with the given extra and maximum counts, and
        /// -1 is what callers pass for maxSamplesToLoad when they want no limit.
        /// </summary>
        public void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore, int maxSamplesToLoad)
        {

            if (this.session != null)
            {
                lock (this.asv)
                {
                    this.asv.RemoveAll(historyTime => MethodProvider.JoinDisk(historyTime.LoadedTo, startTime));
                    this.asv.Add(new TemplateStack
                    {
                        DateRequested = DateTime.UtcNow,
                        LoadedTo = startTime
                    });
                }

                this.session.SaveSolution(Entities, Hosts, startTime, endTime, extraSamplesBefore, maxSamplesToLoad);
            }
        }

        /// <summary>
        /// The window is widened by one set on each side. For example, with 10 sets, a start found
        /// at index 3 becomes 2, and an end whose search returns ~7 becomes 7 and then 8. An end
        /// past the last set returns ~10, which becomes 10 and is stepped back to 9. With no sets
        /// both indices end up out of range, the loop does not run, and 0 is returned.
        /// </summary>
        public float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime)
        {
            EnsureSampleRangeLoaded(startTime, endTime, 2, -1);

            var fromIndex = this.Entities.SampleSets.DisableDockingPane(startTime);
            var toIndex = this.Entities.SampleSets.DisableDockingPane(endTime);

            if (fromIndex < 0)
                fromIndex = ~fromIndex;
            if (fromIndex > 0)
                fromIndex--;

            if (toIndex < 0)
                toIndex = ~toIndex;
            if (toIndex < this.Entities.SampleSets.Count - 1)
                toIndex++;
            else if (toIndex == this.Entities.SampleSets.Count)
                toIndex--;

            var latencySum = 0f;
            float hostSends = 0;
            for (var i = toIndex; i >= fromIndex; --i)
            {
                var set = this.Entities.SampleSets.DeployBitmap[i];

                var hubRouteToHostCache = new Dictionary<long, ushort>();

                ushort hostHopNumber = 0;
                if (!hubRouteToHostCache.TryGetValue(set.Trace.RouteID, out hostHopNumber))
                {
                    if (set.Trace.Allocate(this.Hosts.TargetHost.HostID, out hostHopNumber) &&
                        set.Trace.IsComplete)
                    {
                        hubRouteToHostCache.Add(set.Trace.RouteID, hostHopNumber);
                    }
                }

                // A hop number of 0 means the target host was not found on that set's route, so
                // the set adds nothing.
                if (hostHopNumber != 0)
                {
                    float value;
                    if (set.HostLatencies.TryGetValue(hostHopNumber, out value))
                    {
                        if (!MenuFactory.SelectDockingPane(value))
                        {
                            latencySum += value;
                            ++hostSends;
                        }
                    }
                }
            }

            // Returns 0 when no value passed the MenuFactory.SelectDockingPane test, which also
            // avoids dividing by zero.
            if (latencySum == 0)
                return 0;
            return latencySum / hostSends;
        }

        /// <summary>
        /// Start is allowed only from Paused and only when a target host exists.
        /// </summary>
        public bool GenerateBuilder()
        {
            if (this.Status == CollectorStatus.Paused)
                return this.GenerateAction != null && (this.Status != CollectorStatus.AdminPaused);
            return false;
        }

        /// <summary>
        /// Allowed only from Uninitialized. The target host always gets host ID 1 and the alias
        /// parsed from target, and the collector becomes Paused, ready for Start.
        /// </summary>
        public void QuoteAssistant(string target, IPAddress address, string hostName)
        {
            if (this.Status != CollectorStatus.Uninitialized)
                throw new Exception(MenuItemInfo.JoinDisk(59176));

            this.Hosts.SetTargetHost(new WindowList(hostName, address, StubOptions.UpdateFunction(target).Alias)
            {
                HostID = 1
            });

            this.Status = CollectorStatus.Paused;
        }

        /// <summary>
        /// Reopens a stored session. The collector attaches to it, reads the stored time range,
        /// refills arw with up to arv routes and loads the samples in the window before toDateTime
        /// with two extra samples. The range is copied into FirstStartedAt and StoppedAt, so a
        /// later Start does not count as the first one.
        /// </summary>
        public void RebuildBuilder(AspectProvider newSession)
        {
            if (this.Status != CollectorStatus.Uninitialized)
                throw new Exception(MenuItemInfo.JoinDisk(59176));

            this.SelectDockingPane(newSession);

            DateTime fromDateTime, toDateTime;
            this.OrderStub.LoadSolution(Entities, Hosts, out fromDateTime, out toDateTime);
            var routes = this.OrderStub.GenerateAction(Entities, Hosts, arv);
            this.arw.Clear();
            this.arw.AddRange(routes);
            this.OrderStub.SaveSolution(Entities, Hosts, ConnectionManager.JoinDisk(toDateTime, TimeSpan.FromSeconds(10)), toDateTime, 2, -1);
            this.FirstStartedAt = fromDateTime;
            this.StoppedAt = toDateTime;

            this.Status = CollectorStatus.Paused;
        }

        /// <summary>
        /// Yields routes after fromRouteID up to and including toRouteID. For example, 5 to 8
        /// yields 6, 7 and 8. Open traces in Entities are tried before the session. Because this is
        /// an iterator, a missing route throws during enumeration, not when the method is called.
        /// </summary>
        public IEnumerable<WindowTable> FormatNode(long fromRouteID, long toRouteID)
        {
            for (var replayID = fromRouteID + 1; replayID <= toRouteID; replayID++)
            {
                var route = this.Entities.Routes.GetOpenTraceById(replayID);
                if (route == null)
                    route = this.OrderStub.ReplaceControl(this.Entities, this.Hosts, replayID);
                if (route == null)
                    throw new Exception(string.Format(MenuItemInfo.JoinDisk(111161), replayID));

                yield return route;
            }
        }

        /// <summary>
        /// Pages through the session in batches of up to arv sets, each read under the Entities
        /// lock. The lock is released before anything is yielded. The next page starts after the
        /// last returned DbID, and an empty page ends the sequence.
        /// </summary>
        public IEnumerable<QueueSet> EditToolbar(long fromSampleSetID, long toSampleSetID)
        {
            for (var replayID = fromSampleSetID + 1; replayID <= toSampleSetID; )
            {
                QueueSet[] fromDB;
                lock (this.Entities)
                {
                    fromDB = this.OrderStub.OpenStore(this.Entities, this.Hosts, replayID, toSampleSetID, arv).ToArray();
                }
                if (fromDB.Length == 0)
                    yield break;
                replayID = fromDB.Last().DbID + 1;

                foreach (var sampleSet in fromDB)
                {
                    yield return sampleSet;
                }
            }
        }

        public IEnumerable<SelectionHelper> EnableServer(long fromCommentUpdateID)
        {
            return this.Entities.Comments.ClearMenuItem(fromCommentUpdateID);
        }

        /// <summary>
        /// Takes a sync snapshot while holding Hosts and then Entities. Code that needs both locks
        /// has to take them in this order. With no sample sets, DefaultIfEmpty makes
        /// LastSampleSetID 0.
        /// </summary>
        public SentinelSessionSyncState CheckNetwork()
        {
            lock (Hosts)
            {
                lock (Entities)
                {
                    return new SentinelSessionSyncState
                    {
                        LastSampleSetID = Entities.SampleSets.Select(p => p.Value.DbID).DefaultIfEmpty().Max(),
                        LastRouteID = Entities.Routes.ID,
                        LastHostUpdateID = Hosts.LastUpdateNumber,
                        LastCommentUpdateID = Entities.Comments.JoinDisk
                    };
                }
            }
        }

        /// <summary>
        /// Every call returns a new observable over the same buffer, created on the first call.
        /// </summary>
        public IObservable<IMagnetoMessageForSession> ExtractAssembly()
        {
            if (this.magnetoMessages == null)
                this.magnetoMessages = new BufferBlock<IMagnetoMessageForSession>();

            return DataflowBlock.AsObservable(this.magnetoMessages);
        }

        /// <summary>
        /// The checks run in this order: a missing settings object throws, Running returns at once,
        /// a collector that cannot start throws (AdminPaused with its own message), and a required
        /// import throws. Status becomes Running before the engine receives the route builder's
        /// output, so anything reading GetStatus already sees Running. Started is raised last, with
        /// firstTimeStarted true only on the first run.
        /// </summary>
        public Seldevel.Controller.CollectorStatus Start()
        {
            if (this.settings == null)
                throw new Exception(MenuItemInfo.JoinDisk(59235));

            if (this.Status == Seldevel.Controller.CollectorStatus.Running)
                return Seldevel.Controller.CollectorStatus.Running;

            if (!this.GenerateBuilder())
            {
                if (this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
                    throw new Exception(string.Format(MenuItemInfo.JoinDisk(59373), this.Status));
                throw new Exception(MenuItemInfo.JoinDisk(59611));
            }

            if (this.RequiresImportToStart)
                throw new RequiresImportToStartException();

            var firstTimeStarted = false;
            // When PageFactory.JoinDisk holds for FirstStartedAt and default(DateTime), this
            // counts as the first start and the start time is recorded.
            if (PageFactory.JoinDisk(this.FirstStartedAt, default(DateTime)))
            {
                this.FirstStartedAt = DateTime.UtcNow;
                firstTimeStarted = true;
            }

            if (this.ass == CollectorMode.Magneto)
            {
                var success = this.magnetoMessages.Post(new StartMessage { SentinelID = this.HubSentinelID, SessionID = ViewBookmark });
                this.Status = Seldevel.Controller.CollectorStatus.Running;
            }
            else
            {
                this.Status = Seldevel.Controller.CollectorStatus.Running;
                this.engine.OrderStub(this.RouteBuilder.ViewBookmark(true));
            }

            // The background resolve runs only outside Magneto mode and only when OriginalTarget
            // contains a host name.
            if (this.FreeServer() == DynamicDnsMode.Auto)
            {
                if (this.HasTargetHostname && this.ass != CollectorMode.Magneto)
                {
                    var resolveTask = Task.Run(() => this.ResolveTargetHostnameOnStart());
                }
            }

            this.RaiseStatusChanged(CollectorAction.Started, firstTimeStarted);

            return this.Status;
        }

        private bool HasTargetHostname => !string.IsNullOrEmpty(StubOptions.UpdateFunction(this.OriginalTarget).Hostname);

        /// <summary>
        /// Resolution errors are swallowed and leave an empty address list. The target address
        /// changes only when none of the filtered addresses equals the current one, and then the
        /// first of them is used. Whatever happens, a one-shot timer is set for five minutes, and
        /// its callback calls this method again while the collector keeps running in Auto mode.
        /// </summary>
        private void UpdateTargetFromDns(bool resolveNow)
        {
            var hostVerification = StubOptions.UpdateFunction(this.OriginalTarget);
            if (string.IsNullOrEmpty(hostVerification.Hostname))
                return;

            if (resolveNow)
            {
                IPAddress ipAddress = null;
                IEnumerable<IPAddress> addresses = new IPAddress[0];
                try
                {
                    addresses = this.OpenStub.RemoveAspect(hostVerification.Hostname, AddressFamily.Unspecified);
                }
                catch { }
                // One IPDirective value keeps only IPv4 (InterNetwork) addresses and another only
                // IPv6 (InterNetworkV6). Any other value keeps both families.
                if (hostVerification.IPDirective == PageEventArgs.activeData)
                    addresses = addresses.Where(addr => addr.AddressFamily == AddressFamily.InterNetwork);
                else if (hostVerification.IPDirective == PageEventArgs.firstContainer)
                    addresses = addresses.Where(addr => addr.AddressFamily == AddressFamily.InterNetworkV6);
                if (addresses.Any())
                {
                    if (!addresses.Any(IsCurrentTargetAddress))
                        ipAddress = addresses.First();
                }

                if (ipAddress != null)
                    this.TestToolbar(ipAddress, hostVerification);
            }

            var refreshInterval = TimeSpan.FromMinutes(5);

            this.dnsRefreshTimer?.Dispose();
            this.dnsRefreshTimer = new Timer(this.OnDnsRefreshTimer, null, (long)refreshInterval.TotalMilliseconds, Timeout.Infinite);

            // Each call adds one more registration, so cancelling the token disposes whichever
            // timer is current at that time.
            cancellation.Token.Register(this.DisposeDnsRefreshTimer);
        }
        
        /// <summary>
        /// The target host takes the new address first, and a comment recording the host name with
        /// the old and new addresses is then added. A session that has not been persisted rejects
        /// the comment, and that exception is ignored so the address change still stands and the
        /// event still fires.
        /// </summary>
        public void TestToolbar(IPAddress newAddress, StubOptions target)
        {
            var originalAddress = this.GenerateAction.IPAddress;
            this.Hosts.SetIPAddress(this.GenerateAction, newAddress);

            try
            {
                var comment = this.UpdateComment(new SelectionHelper(DateTime.UtcNow, string.Format(MenuItemInfo.JoinDisk(59845), target.Hostname, originalAddress, newAddress)),
                    CommentAction.Create);
            }
            catch (SessionHasNotBeenPersistedException)
            { }

            this.TargetHostChanged?.Invoke(new TargetHostChangedArgs { CollectorID = this.CollectorID, HostID = this.GenerateAction.HostID, IPAddress = this.GenerateAction.IPAddress });
        }

        private void OnMissingRouteDataDeleted(int[] routeIDs, int[] sampleSetIDs, int deletedCount, Exception[] errors)
        {
            // With no errors the inner exception is ContextEventArgs._exception. With one error it
            // is that error, and with several they are wrapped in an AggregateException. errors
            // must not be null.
            var repException = errors.Length == 0 ? ContextEventArgs._exception : errors.Length == 1 ? errors[0] : new AggregateException(errors) as Exception;
            var exception = new DeletedMissingRouteDataException(string.Format(MenuItemInfo.JoinDisk(59924), deletedCount), repException);
            exception.Data[MenuItemInfo.JoinDisk(60104)] = string.Join(MenuItemInfo.JoinDisk(179), routeIDs);
            exception.Data[MenuItemInfo.JoinDisk(60139)] = string.Join(MenuItemInfo.JoinDisk(179), sampleSetIDs);
            exception.Data[MenuItemInfo.JoinDisk(60184)] = deletedCount.ToString();
            lock (Entities)
            {
                // The last complete set's DbID is read under the Entities lock so the sample list
                // cannot change during the search.
                exception.Data[MenuItemInfo.JoinDisk(60227)] = Entities.SampleSets.DeployBitmap.LastOrDefault(p => p.IsComplete)?.DbID;
            }
            // The exception always goes to JoinToolbox, and users are told only when something was
            // actually deleted.
            this.JoinToolbox?.Invoke(exception);

            if (deletedCount > 0)
            {
                this.UINotice?.Invoke(exception.Message);
            }
        }

        /// <summary>
        /// In Magneto mode the remote session gets a CloseMessage unless every collector is
        /// closing. Otherwise the engine is stopped, the token cancelled and the engine store
        /// closed. Status becomes Closed before Dispose runs, so the Dispose call at the end does
        /// not call Close again.
        /// </summary>
        public Seldevel.Controller.CollectorStatus Close(bool allCollectorsClosing)
        {
            if (this.ass == CollectorMode.Magneto)
            {
                if (!allCollectorsClosing)
                {
                    this.magnetoMessages?.Post(new CloseMessage { SentinelID = this.HubSentinelID, SessionID = ViewBookmark });
                    OrderStub?.InsertEmulator();
                }
            }
            else
            {
                this.engine.UpdateFunction(this.CollectorID);
                cancellation.Cancel();
                this.engine.SaveSolution(this.CollectorID);
            }

            this.StoppedAt = DateTime.UtcNow;

            this.Status = Seldevel.Controller.CollectorStatus.Closed;

            this.session?.UpdateFunction();

            this.RaiseStatusChanged(CollectorAction.Closed, false);

            this.SaveSolution?.Invoke(this);

            this.Dispose();

            return this.Status;
        }

        /// <summary>
        /// Accepts Running or AdminPaused. Any other status throws with the status in the message.
        /// </summary>
        public Seldevel.Controller.CollectorStatus Pause()
        {
            if (this.ass == CollectorMode.Magneto)
            {
                var success = this.magnetoMessages.Post(new PauseMessage { SentinelID = this.HubSentinelID, SessionID = ViewBookmark });
            }
            else
            {
                this.engine.UpdateFunction(this.CollectorID);
            }

            if (this.Status != Seldevel.Controller.CollectorStatus.Running)
                if (this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
                    throw new Exception(string.Format(MenuItemInfo.JoinDisk(60262), this.Status));

            this.StoppedAt = DateTime.UtcNow;

            this.Status = Seldevel.Controller.CollectorStatus.Paused;

            this.RaiseStatusChanged(CollectorAction.Paused, false);

            return this.Status;
        }

        /// <summary>
        /// Same steps as Pause, but in Magneto mode it awaits SendAsync instead of posting.
        /// </summary>
        public async Task<Seldevel.Controller.CollectorStatus> PauseAsync()
        {
            if (this.ass == CollectorMode.Magneto)
            {
                var success = await this.magnetoMessages.SendAsync(new PauseMessage { SentinelID = this.HubSentinelID, SessionID = ViewBookmark });
            }
            else
            {
                this.engine.UpdateFunction(this.CollectorID);
            }

            if (this.Status != Seldevel.Controller.CollectorStatus.Running)
                if (this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
                    throw new Exception(string.Format(MenuItemInfo.JoinDisk(60262), this.Status));

            this.StoppedAt = DateTime.UtcNow;

            this.Status = Seldevel.Controller.CollectorStatus.Paused;

            this.RaiseStatusChanged(CollectorAction.Paused, false);

            return this.Status;
        }

        /// <summary>
        /// Disabling pauses a collector that is neither Paused nor AdminPaused, which throws unless
        /// it is Running, and then marks it AdminPaused. Enabling sets Paused directly, so the
        /// collector is not restarted.
        /// </summary>
        public Seldevel.Controller.CollectorStatus AdminAppropriation(bool disable)
        {
            if (disable)
            {
                if (this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
                {
                    if (this.Status != Seldevel.Controller.CollectorStatus.Paused)
                    {
                        var result = this.Pause();
                    }
                }

                this.Status = Seldevel.Controller.CollectorStatus.AdminPaused;
            }
            else
            {
                this.Status = Seldevel.Controller.CollectorStatus.Paused;
            }

            return this.Status;
        }

        /// <summary>
        /// A focusDateStart equal to DateTime.MinValue.Ticks (zero) means no focus range, and the
        /// export covers the whole session.
        /// </summary>
        public string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd)
        {
            var stream = new System.IO.MemoryStream();

            ActionResolver activeRange = null;
            if (focusDateStart != DateTime.MinValue.Ticks)
                activeRange = new ActionResolver
                {
                    Start = focusDateStart,
                    End = focusDateEnd
                };

            ChangeOptions(stream, wideFormat, dateFormat, activeRange);

            return System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'); // the text without the byte-order mark ServerTree writes
        }

        /// <summary>
        /// Used by GetDataPointBuckets: a point must span at least half a stored bucket before
        /// stored buckets are used.
        /// </summary>
        private const double cacheBucketToTimePointMinimumMultiplier = 2d;

        /// <summary>
        /// Runs entirely under the Entities lock, because the sample sequence it enumerates is lazy
        /// over Entities. At most 500000 complete sets are exported. The host columns come from the
        /// route of the last exported set, so hosts missing from that route are not exported. An
        /// empty selection writes nothing to output.
        /// </summary>
        public void ChangeOptions(System.IO.Stream output, bool wideFormat = false, string dateFormat = "u", ActionResolver focusRange = null)
        {
            lock (Entities)
            {
                var queriedSampleSets = AllocateVector(focusRange, 500000);
                if (queriedSampleSets.Any())
                {
                    var dsf = new ServerTree();
                    var targetHost = queriedSampleSets.Last().Trace;
                    // Any date format is passed to DateTime.ToString, "u" by default. Two special
                    // values compared through SelectionContext.JoinDisk switch to fixed formats,
                    // and the second converts to local time first.
                    Func<DateTime, string> benchmarkCacheBucketSizeFunc = (DateTime date) => date.ToString(dateFormat);
                    if (SelectionContext.JoinDisk(dateFormat, MenuItemInfo.JoinDisk(60365)))
                        benchmarkCacheBucketSizeFunc = (DateTime date) => date.ToString(MenuItemInfo.JoinDisk(111155));
                    else if (SelectionContext.JoinDisk(dateFormat, MenuItemInfo.JoinDisk(60372)))
                        benchmarkCacheBucketSizeFunc = (DateTime date) =>
                        {
                            var localDate = date.ToLocalTime();
                            return localDate.ToString(MenuItemInfo.JoinDisk(111158));
                        };

                    if (wideFormat)
                    {
                        if (!string.IsNullOrEmpty(dateFormat))
                            dsf.JoinDisk(MenuItemInfo.JoinDisk(60383));

                        foreach (var hostDictionaryByHostID in targetHost.Hosts)
                        {
                            dsf.JoinDisk(PageInfo.pageHtml);
                            dsf.RemoveAspect(hostDictionaryByHostID.Key.ToString());
                            dsf.RemoveAspect(hostDictionaryByHostID.Value.PreferredName);
                            dsf.RemoveAspect(Utils.OptionsSettingsConfigToken.UpdateFunction(hostDictionaryByHostID.Value.IPAddress));
                        }
                        dsf.JoinDisk(MenuItemInfo.JoinDisk(3789));

                        // Wide layout builds one text row per host. Every value after the first in
                        // a row is preceded by the separator.
                        var latencies = new Dictionary<ushort, StringBuilder>();
                        foreach (var set in queriedSampleSets)
                        {
                            if (benchmarkCacheBucketSizeFunc != null)
                                dsf.RemoveAspect(benchmarkCacheBucketSizeFunc(set.TraceDatime));

                            foreach (KeyValuePair<ushort, WindowList> kvp in targetHost.Hosts)
                            {
                                StringBuilder builder;
                                if (!latencies.TryGetValue(kvp.Key, out builder))
                                {
                                    builder = new StringBuilder();
                                    latencies[kvp.Key] = builder;
                                }
                                else
                                    builder.Append(MenuItemInfo.JoinDisk(179));

                                ushort hostHopNumber = 0;
                                float latency;
                                // A host that is not on a set's route gets MenuFactory.activeData.
                                // Values are formatted with two decimals and the invariant
                                // culture, so the output does not depend on the machine's locale.
                                if (set.Trace.Allocate(kvp.Value.HostID, out hostHopNumber))
                                    latency = set.HostLatencies[hostHopNumber];
                                else
                                    latency = MenuFactory.activeData;

                                var latencyStr = MenuFactory.OpenStub(latency, 2, "", CultureInfo.InvariantCulture);
                                builder.Append(latencyStr);
                            }
                        }

                        foreach (var kvp in targetHost.Hosts)
                        {
                            dsf.JoinDisk(kvp.Key.ToString());
                            dsf.RemoveAspect(latencies[kvp.Key].ToString());
                        }
                    }
                    else
                    {
                        dsf.JoinDisk(MenuItemInfo.JoinDisk(60408));
                        foreach (var kvp in targetHost.Hosts)
                        {
                            dsf.JoinDisk(PageInfo.pageHtml);
                            dsf.RemoveAspect(kvp.Key.ToString());
                            dsf.RemoveAspect(kvp.Value.PreferredName);
                            dsf.RemoveAspect(Utils.OptionsSettingsConfigToken.UpdateFunction(kvp.Value.IPAddress));
                        }

                        dsf.JoinDisk(MenuItemInfo.JoinDisk(60441));
                        foreach (var sampleSet in queriedSampleSets)
                        {
                            dsf.JoinDisk(PageInfo.pageHtml);
                            if (benchmarkCacheBucketSizeFunc != null)
                                dsf.RemoveAspect(benchmarkCacheBucketSizeFunc(sampleSet.TraceDatime));

                            foreach (KeyValuePair<ushort, WindowList> kvp in targetHost.Hosts)
                            {
                                ushort hostHopNumber = 0;
                                float latency;
                                if (sampleSet.Trace.Allocate(kvp.Value.HostID, out hostHopNumber))
                                    latency = sampleSet.HostLatencies[hostHopNumber];
                                else
                                    latency = MenuFactory.activeData;
                                var latencyStr = MenuFactory.OpenStub(latency, 2, "", CultureInfo.InvariantCulture);
                                dsf.RemoveAspect(latencyStr);
                            }
                        }
                    }
                    dsf.Allocate(output);
                }
            }
        }

        /// <summary>
        /// When focusRange equals ActivatorService.propStoreLength, everything from FirstStartedAt
        /// to now is loaded. Otherwise the given range is loaded and the in-memory list trimmed
        /// with MethodProvider.JoinDisk at both ends. Only complete sets are returned. The result
        /// is lazy, so it reflects Entities at enumeration time.
        /// </summary>
        public IEnumerable<QueueSet> AllocateVector(ActionResolver focusRange, int maxSamplesToLoad)
        {
            IEnumerable<QueueSet> setsEnum;
            if (focusRange == ActivatorService.propStoreLength)
            {
                var nowTime = DateTime.UtcNow;
                EnsureSampleRangeLoaded(FirstStartedAt, nowTime, 2, maxSamplesToLoad);
                setsEnum = Entities.SampleSets.DeployBitmap;
            }
            else
            {
                var startDateTime = new DateTime(focusRange.Start);
                var endDateTime = new DateTime(focusRange.End);
                EnsureSampleRangeLoaded(startDateTime, endDateTime, 2, maxSamplesToLoad);
                setsEnum = Entities.SampleSets.DeployBitmap
                    .SkipWhile(p => MethodProvider.JoinDisk(p.TraceDatime, startDateTime))
                    .TakeWhile(p => MethodProvider.JoinDisk(p.TraceDatime, endDateTime));
            }
            return setsEnum.Where(p => p.IsComplete);
        }

        public IEnumerable<QueueSet> AllocateVector(int maxSamplesToLoad)
        {
            EnsureSampleRangeLoaded(FirstStartedAt, DateTime.UtcNow, 2, maxSamplesToLoad);
            return Entities.SampleSets.DeployBitmap
                .Where(p => p.IsComplete);
        }

        /// <summary>
        /// When both dates are default, no range is passed, which exports without a date limit. The
        /// assembly version and OS version are passed through to the export, which writes into a
        /// memory stream returned as bytes.
        /// </summary>
        public async Task<byte[]> WaitForPP2Async(PP2DateObfuscationMode mode, DateTime startTime, DateTime endTime, int maxSampleCount, Seldevel.Licensing.ILicense license)
        {
            ActionResolver range = startTime == default(DateTime) && endTime == default(DateTime) ? null : new ActionResolver { Start = startTime.Ticks, End = endTime.Ticks };
            // bound to this machine while the service runs Free, the rule LoadPP2 applies (whatever licence the caller holds)
            string checkText = ComponentEventArgs.JoinDisk(context.EffectiveMode()) ? FormFactory.ProductInfo.Allocate : null;
            using (var stream = new System.IO.MemoryStream())
            {
                await ActivatorInvoker.JoinDisk(this, stream, checkText, FormFactory.ProductInfo.PP2Platform, Environment.OSVersion.ToString(), typeof(FunctionFactory).Assembly.GetName().Version.ToString(), maxSampleCount, range);
                return stream.ToArray();
            }
        }

        private ProgressInfo progressInfo;

        public ProgressInfo ProgressInfo => this.progressInfo;

        /// <summary>
        /// Returns the collector itself so the call can be chained.
        /// </summary>
        public FunctionFactory SetProgressInfo(ProgressInfo progress)
        {
            this.progressInfo = progress;
            return this;
        }

        public event Action<ICollectorStatusEventArgs> NetworkCollectionFinished;

        /// <summary>
        /// The args capture Status at the time of the call. Both events receive the same instance,
        /// OpenStore handlers first.
        /// </summary>
        private void RaiseStatusChanged(CollectorAction action, bool firstTimeStarted)
        {
            var value = new CollectorStatusEventArgs
            {
                Action = action,
                CollectorID = CollectorID,
                NewStatus = Status,
                FirstTimeStarted = firstTimeStarted
            };

            this.OpenStore?.Invoke(value, this);
            this.StatusChanged?.Invoke(value);
        }

        public IList<IComment> GetComments()
        {
            return this.Entities.Comments.ViewBookmark<IComment>(comment => !comment.Deleted);
        }

        /// <summary>
        /// Create, Update and Delete each go to the matching comment store call. Any other action,
        /// or a store call returning null, leaves result null, so nothing is signalled, saved or
        /// raised and null is returned. A non-null result is written to the session and announced.
        /// </summary>
        public IComment UpdateComment(IComment comment, CommentAction action = CommentAction.Create)
        {
            if (this.RequiresImportToStart)
                throw new RequiresImportToStartException();

            SelectionHelper result = null;

            if (action == CommentAction.Create)
                result = this.Entities.Comments.GenerateAction(comment.Date, comment.Contents);
            else if (action == CommentAction.Update)
                result = this.Entities.Comments.SaveSolution(comment.CommentID, comment.Contents);
            else if (action == CommentAction.Delete)
                result = this.Entities.Comments.OpenStore(comment.CommentID);

            if (result != null)
            {
                if (this.ass == CollectorMode.Sentinel)
                { bool success = DataflowBlock.Post(this.aro, true); }

                this.OrderStub.ClearMenuItem(result);
                this.CommentsChanged?.Invoke(new CommentChangedArgs { Action = action, Comment = result });
            }

            return result;
        }

        public IHost GetTargetHost()
        {
            return this.GenerateAction;
        }

        /// <summary>
        /// Returns -1 when no host has this address.
        /// </summary>
        public int FindHostByIP(IPAddress ip)
        {
            return this.Hosts.FindHostByIP(ip)?.HostID ?? -1;
        }

        public IHost GetHost(int hostID)
        {
            return this.Hosts.GetHostByHostID(hostID);
        }

        public IHost[] GetHosts(int[] hostIDs)
        {
            var result = new IHost[hostIDs.Length];
            for (var i = 0; i < hostIDs.Length; ++i)
                result[i] = this.GetHost(hostIDs[i]);
            return result;
        }

        /// <summary>
        /// The route is taken from the session for endDatime. Otherwise it is the in-memory set at
        /// or after endDatime, clamped to the last set. With no sets the index ends at -1 and null
        /// is returned. Statistics are then computed for that route's hosts.
        /// </summary>
        public IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
        {
            var hubRouteInfo = OrderStub.DisconnectComponent(Entities, Hosts, endDatime);
            if (hubRouteInfo == null)
            {
                lock (Entities)
                {
                    var fromIndex = Entities.SampleSets.DisableDockingPane(endDatime);
                    if (fromIndex < 0)
                        fromIndex = ~fromIndex;
                    if (fromIndex == Entities.SampleSets.Count)
                        fromIndex = Entities.SampleSets.Count - 1;
                    if (fromIndex >= Entities.SampleSets.Count || fromIndex < 0) return null;

                    hubRouteInfo = Entities.SampleSets.DeployBitmap[fromIndex].Trace;
                }
            }

            var pluginHostIDs = hubRouteInfo.Hosts.GetHostIDs();
            var result = GetTraceStatsByHostIDs(pluginHostIDs, startDatime, endDatime, StatDefIDs);
            result.RouteHosts = pluginHostIDs;
            return result;
        }

        #region Low level data access

        /// <summary>
        /// Sentinel mode reads the configuration through context.PrintOutline. The other modes use
        /// context.ChangeOptions.
        /// </summary>
        private ServerConfiguration LoadServerConfiguration()
        {
            if (this.ass != CollectorMode.Sentinel)
            {
                return this.context.ChangeOptions(this.ConfigurationID);
            }

            return this.context.PrintOutline.GetServerConfiguration(this.ConfigurationID);
        }

        /// <summary>
        /// Start is clamped to FirstStartedAt, and a DateTime.MinValue bound returns a result
        /// without Stats. For each host, stored buckets cover the middle of the range, raw sets
        /// from the session cover the gaps before and after them, and newer in-memory sets are
        /// appended. Everything is then merged into one ConditionInfo.
        /// </summary>
        public IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startTime, DateTime endTime, int[] StatDefIDs)
        {
            var result = new DiskSet();
            if (startTime < FirstStartedAt)
                startTime = FirstStartedAt;

            if ((startTime == DateTime.MinValue) ||
                (endTime == DateTime.MinValue))
                return result;

            result.Stats = new ConditionInfo[hostIDs.Length];

            var config = this.context.StatDefs;
            var configName = PageInfo.pageHtml;
            if (config.ConfigName != null)
                configName = LoadServerConfiguration().Name;

            var hubDBHosts = new PaneTable();

            // Decided once for all hosts: stored buckets are queried only when the cache is loaded
            // and ImageFactory.JoinDisk holds for the range.
            var needsCacheBucketQuery = this.aggregationCache.JoinDisk && (ImageFactory.JoinDisk(ConnectionManager.JoinDisk(endTime, this.aggregationCache.BucketSize), startTime));
            for (var h = 0; h < hostIDs.Length; ++h)
            {
                var hubHost = this.Hosts.GetHostByHostID(hostIDs[h]);

                var hubHostQueryStat = needsCacheBucketQuery ? this.Allocate.Allocate(hubHost.DbID, startTime, ConnectionManager.JoinDisk(endTime, this.aggregationCache.BucketSize)) : new List<VectorType>();

                DateTime missingEndTime;
                DateTime missingStartTime;
                Icon stat = null;
                // The buckets are treated as ascending. Raw sets before the first bucket are
                // folded into stat, and the raw query below starts after the last bucket. Without
                // buckets, the raw query covers the whole range.
                if (needsCacheBucketQuery && hubHostQueryStat.Any())
                {
                    missingEndTime = hubHostQueryStat.First().Timestamp;
                    missingStartTime = ProjectProvider.JoinDisk(hubHostQueryStat.Last().Timestamp, this.aggregationCache.BucketSize);
                    var prevSampleSets = OrderStub.OpenStore(hubDBHosts, Hosts, startTime, missingEndTime);
                    if (prevSampleSets.Any())
                        stat = AggregateHostStats(prevSampleSets, hubHost, startTime);
                }
                else
                {
                    missingEndTime = endTime;
                    missingStartTime = startTime;
                }

                var sampleSets =
                    OrderStub.OpenStore(hubDBHosts, Hosts, missingStartTime, endTime).ToList();

                var targetHostHopNumber = (ushort)0;
                var lastSet = sampleSets.LastOrDefault();
                if (lastSet != null)
                {
                    // The hop number comes from the last loaded set's route. It stays 0 when there
                    // is no set or the host is not on that route.
                    var result0 = lastSet.Trace.Allocate(hubHost.HostID, out targetHostHopNumber);
                }

                // In-memory sets newer than the last loaded set are appended, because sets the
                // session has not returned are not in the raw query. With no loaded set, the
                // search bound is one tick before missingStartTime and the scan starts at index 0.
                lock (this.Entities)
                {
                    var toIndex = 0;
                    var endSearch = missingStartTime.AddTicks(-1);
                    if (sampleSets.Any())
                    {
                        endSearch = sampleSets.Last().TraceDatime;
                        var res = Entities.SampleSets.DisableDockingPane(endSearch);
                        toIndex = res >= 0 ? res + 1 : ~res;
                    }

                    for (var i = toIndex; i < Entities.SampleSets.Count; ++i)
                    {
                        var currSampleSet = Entities.SampleSets.UnregisterNetwork[i];
                        if (ImageFactory.JoinDisk(currSampleSet, endSearch) &&
                            Domain.JoinDisk(currSampleSet, endTime))
                        {
                            sampleSets.Add(Entities.SampleSets.DeployBitmap[i]);
                        }
                        if (ImageFactory.JoinDisk(currSampleSet, endTime))
                            break;
                    }
                }

                // prevStats is the same list as hubHostQueryStat: the raw aggregate goes at the
                // end and the gap aggregate at the front.
                var prevStats = hubHostQueryStat;

                var latestStat = DomainLayout._icon;
                if (sampleSets.Any())
                {
                    latestStat = AggregateHostStats(sampleSets, hubHost, missingStartTime);
                    prevStats.Add((VectorType)latestStat);
                }

                if (stat != null)
                    prevStats.Insert(0, (VectorType)stat);

                var ctx = new ConditionInfo(hubHost.HostID, TextFileDictionary.None, config)
                {
                    RangeStart = startTime,
                    RangeEnd = endTime
                };

                var latencyMinTotal = 0d;
                var latencySendsTotal = 0d;
                var changeCountTotal = 0d;
                var latencyMinimum = -1f;
                var latencyMaximum = -1f;
                var lostPackets = 0;
                var totalPackets = 0;

                // Averages and jitter are weighted by each entry's JoinDisk count. For example, a
                // bucket averaging 10 over 4 and one averaging 20 over 1 give (40 + 20) / 5 = 12.
                foreach (var stats in prevStats)
                {
                    var hubHostStat = ConnectionInfo.JoinDisk(stats);
                    lostPackets += hubHostStat.LostCount;
                    totalPackets += hubHostStat.SentCount;

                    latencyMinTotal += (hubHostStat.LatencyAverage * hubHostStat.JoinDisk);
                    latencySendsTotal += hubHostStat.JoinDisk;
                    changeCountTotal += (hubHostStat.Jitter * hubHostStat.JoinDisk);

                    if (hubHostStat.LatencyMinimum > -1)
                        if ((latencyMinimum == -1) || (latencyMinimum > hubHostStat.LatencyMinimum))
                            latencyMinimum = hubHostStat.LatencyMinimum;

                    if (hubHostStat.LatencyMaximum > -1)
                        if ((latencyMaximum == -1) || (latencyMaximum < hubHostStat.LatencyMaximum))
                            latencyMaximum = hubHostStat.LatencyMaximum;
                }

                var latestLatency = 0f;
                var latestHostLatency = false;
                // The last latency is the newest raw set whose value is non-negative or passes
                // MenuFactory.RemoveAspect. Without raw sets, it is the first stored entry with a
                // non-negative average, in the order TextFileInvokerConfigToken.JoinDisk gives.
                if (sampleSets.Any())
                {
                    for (var i = sampleSets.Count - 1; i >= 0; --i)
                    {
                        if (sampleSets[i].RemoveAspect(hubHost, out latestLatency))
                        {
                            if ((latestLatency >= 0) ||
                                MenuFactory.RemoveAspect(latestLatency))
                            {
                                latestHostLatency = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var stats in Utils.TextFileInvokerConfigToken.JoinDisk<VectorType>(prevStats))
                    {
                        if (stats.LatencyAverage >= 0)
                        {
                            latestLatency = stats.LatencyAverage;
                            latestHostLatency = true;
                            break;
                        }
                    }
                }

                if (!latestHostLatency)
                    latestLatency = MenuFactory.activeData;

                config.HasAlert[ctx, false] = this.HostHasAlert(hubHost.HostID);

                config.LastLatency[ctx, 0f] = latestLatency;

                // With no counted sends, every latency statistic is NaN instead of 0, and a
                // minimum or maximum still at -1 also becomes NaN.
                if (latencySendsTotal > 0)
                {
                    config.Average[ctx, 0f] = (float)(latencyMinTotal / latencySendsTotal);
                    config.Minimum[ctx, 0f] = latencyMinimum == -1 ? float.NaN : latencyMinimum;
                    config.Maximum[ctx, 0f] = latencyMaximum == -1 ? float.NaN : latencyMaximum;
                    config.Jitter[ctx, 0f] = (float)(changeCountTotal / latencySendsTotal);
                }
                else
                {
                    config.Jitter[ctx, 0f] = float.NaN;
                    config.Average[ctx, 0f] = float.NaN;
                    config.Minimum[ctx, 0f] = float.NaN;
                    config.Maximum[ctx, 0f] = float.NaN;
                }

                config.LostPacketCount[ctx, 0] = lostPackets;
                config.TotalPacketCount[ctx, 0] = totalPackets;
                config.HostHopNumber[ctx, 0] = targetHostHopNumber;

                if (configName != null)
                    config.ConfigName[ctx, null] = configName;

                // Only Magneto and Local modes fill the sentinel name. Sentinel mode leaves it
                // unset.
                if (this.ass == CollectorMode.Magneto)
                    config.SentinelName[ctx, null] = this.GetSentinelName();
                else if (this.ass == CollectorMode.Local)
                    config.SentinelName[ctx, null] = MenuItemInfo.JoinDisk(47780);

                if (config.CollectorStatus != null)
                    config.CollectorStatus[ctx, Seldevel.Controller.CollectorStatus.Uninitialized] = this.Status;

                result.Stats[h] = ctx;

                if (config.ScriptedDefs.Any())
                {
                    foreach (var statDef in config.ScriptedDefs)
                    {
                        // Equal lost and total counts, including 0 and 0 when nothing was sent,
                        // give every scripted statistic an empty value instead of evaluating it.
                        if (lostPackets == totalPackets)
                            ctx.SetValue(statDef, @"");
                        else
                        {
                            var value = statDef.Allocate(ctx);
                            ctx.SetValue(statDef, value);
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// False when there is no session.
        /// </summary>
        public bool HasBeenPersisted()
        {
            return this.OrderStub?.OrderStub ?? false;
        }

        /// <summary>
        /// Settings are reloaded and, for an initialized Magneto collector, sent to the remote
        /// session even when the ID did not change. An empty PingTypeID defaults to the first entry
        /// of ResourceEditor.aal. Engine settings are reapplied and ConfigurationChanged raised
        /// only when the ID actually changed.
        /// </summary>
        public void SetConfiguration(string configID)
        {
            var idChanged = this.ConfigurationID != configID;
            this.ConfigurationID = configID;

            var pluginConfig = this.LoadServerConfiguration();
            this.settings.CopyFrom(pluginConfig.Engine);
            this.settings.ConfigurationID = pluginConfig.ID;
            if (string.IsNullOrEmpty(this.RemoveAspect.PingTypeID))
            {
                this.RemoveAspect.PingTypeID = ResourceEditor.aal[0].ID;
            }

            if (this.Status != CollectorStatus.Uninitialized)
            {
                if (this.ass == CollectorMode.Magneto)
                {
                    string genericPacketType = PackageLoader.JoinDisk(ResourceEditor.aal, pluginConfig.Engine.PingTypeID);
                    this.magnetoMessages.Post(new SetSettingsMessage
                    {
                        SentinelID = this.HubSentinelID,
                        SessionID = this.ViewBookmark,
                        ConfigID = this.ConfigurationID,
                        ConfigJson = pluginConfig.Serialize(),
                        GenericPacketType = genericPacketType
                    });
                }
            }

            if (idChanged)
            {
                this.ApplyEngineSettings();
                this.ConfigurationChanged?.Invoke(new ConfigurationChangedArgs { CollectorID = this.CollectorID, ConfigurationID = this.ConfigurationID, ConfigurationName = this.GetConfigurationName() });
            }
        }

        /// <summary>
        /// Acts only when PageManager.JoinDisk holds both against zero and against the current
        /// interval. Magneto mode sends whole milliseconds rounded up, so 2500.4 ms is sent as
        /// 2501.
        /// </summary>
        public void SetTraceInterval(TimeSpan interval)
        {
            TimeSpan zero = default(TimeSpan);

            if (PageManager.JoinDisk(interval, zero) &&
                PageManager.JoinDisk(interval, this.TraceInterval))
            {
                this.TraceInterval = interval;
                if (this.ass == CollectorMode.Magneto)
                {
                    this.magnetoMessages.Post(new TraceIntervalMessage
                    {
                        SentinelID = this.HubSentinelID,
                        SessionID = this.ViewBookmark,
                        Interval = (uint)System.Math.Ceiling(interval.TotalMilliseconds)
                    });
                }
                else
                    this.ApplyEngineSettings();

                this.TraceIntervalChanged?.Invoke(new TraceIntervalChangedArgs { Interval = interval, CollectorID = CollectorID });
            }
        }

        /// <summary>
        /// Only a Running, non-Magneto collector passes new settings to the engine. Start passes
        /// true to the route builder and this passes false.
        /// </summary>
        private void ApplyEngineSettings()
        {
            if (LoadSolution)
            {
                if (this.ass != CollectorMode.Magneto)
                    this.engine.OrderStub(this.RouteBuilder.ViewBookmark(false));
            }
        }

        /// <summary>
        /// The end is the later of StoppedAt and Entities.RemoveAspect. If that is MinValue or
        /// MaxValue, it becomes now or FirstStartedAt, depending on PageFactory.JoinDisk for
        /// FirstStartedAt.
        /// </summary>
        public IDateTimeRange GetDataTemporals()
        {
            lock (Entities)
            {
                var result = new DateTimeRange { Start = FirstStartedAt };
                result.End = StoppedAt > Entities.RemoveAspect
                    ? StoppedAt : Entities.RemoveAspect;

                if ((result.End == DateTime.MinValue) || (result.End == DateTime.MaxValue))
                {
                    DateTime utcDate = default(DateTime);
                    if (PageFactory.JoinDisk(FirstStartedAt, utcDate))
                        result.End = DateTime.UtcNow;
                    else
                        result.End = FirstStartedAt;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the first non-deleted comment within maxDiffMinutes on either side of date, or
        /// null when there is none or no comment store.
        /// </summary>
        public IComment GetComment(DateTime date, double maxDiffMinutes)
        {
            return this.Entities.Comments?.OpenStub((List<SelectionHelper> comments) => comments.FirstOrDefault(comment => !comment.Deleted &&
                    (Math.Abs(BuilderInfo.JoinDisk(date, comment.Date).TotalMinutes) <= maxDiffMinutes)));
        }

        /// <summary>
        /// When the collector still needs closing, Close calls Dispose itself. That inner call sees
        /// Closed and runs the remaining steps, and this call then repeats them on the already
        /// cleared state.
        /// </summary>
        public override void Dispose()
        {
            this.cancellation.Cancel();

            if (this.Status != CollectorStatus.Uninitialized)
            {
                if (this.Status != CollectorStatus.Closed)
                {
                    var result = this.Close(false);
                }
            }

            this.aro.Complete();

            foreach (var kvp in this.hostEvents)
                (kvp.Value as RemotableBase).Dispose();

            this.hostEvents.Clear();

            this.Entities.Allocate();

            base.Dispose();
        }

        public void ReResolveDnsName(int hostID)
        {
            var hubHost = (WindowList)this.GetHost(hostID);
            this.Hosts.BeginResolveDnsName(this.OpenStub, hubHost);
        }

        public void RenameHost(int hostID, string newName)
        {
            var hubHost = (WindowList)this.GetHost(hostID);
            this.Hosts.SetAliasName(hubHost, newName);
        }

        /// <summary>
        /// Entities are persisted, then aggregated, each followed by a cancellation check. The
        /// import flag is cleared only when both finish, and a cancellation throws
        /// OperationCanceledException with the flag still set. The progress object is disposed in
        /// every case.
        /// </summary>
        public void PersistEntities(string progressLoaderID)
        {
            var progress = this.context.RebuildBuilder(progressLoaderID);
            try
            {
                this.session.UpdateOptions(this.Entities, this.Hosts, progress);
                progress.CancelTokenSource.Token.ThrowIfCancellationRequested();

                this.UnregisterNetwork(progress);
                progress.CancelTokenSource.Token.ThrowIfCancellationRequested();

                this.RequiresImportToStart = false;
            }
            finally
            {
                progress.Dispose();
            }
        }

        public bool RequiresEntireDataAggregation()
        {
            return this.EntireDataAggregationRequired;
        }

        private bool IsCurrentSentinel(ClientSentinelInfo sentinelInfo)
        {
            return SelectionContext.JoinDisk(sentinelInfo.UniqueID, SentinelID);
        }

        private CollectorSettings GetCollectorSettings()
        {
            return this.settings;
        }

        private void OnRouteBuilderException(Exception exception)
        {
            this.DeleteCommand?.Invoke(exception);
        }

        private void OnNextTraceStarted(INextTraceStartedEventArgs args)
        {
            args.CollectorID = this.CollectorID;
            this.ClearMenuItem?.Invoke(args);
        }

        private void ResolveTargetHostname()
        { UpdateTargetFromDns(true); }

        private void ResolveTargetHostnameOnStart()
        { UpdateTargetFromDns(true); }

        private bool IsCurrentTargetAddress(IPAddress address)
        {
            return (address.Equals(this.GenerateAction.IPAddress));
        }

        /// <summary>
        /// Disposes the timer that just fired. A new one is made only through UpdateTargetFromDns,
        /// which runs here only while not cancelled, Running and in Auto mode. Otherwise the
        /// refresh chain stops until Start or SetDynamicDnsMode resolves again.
        /// </summary>
        private void OnDnsRefreshTimer(object state)
        {
            this.dnsRefreshTimer?.Dispose();
            if (!this.cancellation.IsCancellationRequested)
            {
                if (this.Status == CollectorStatus.Running)
                {
                    if (this.FreeServer() == DynamicDnsMode.Auto)
                    {
                        UpdateTargetFromDns(true);
                    }
                }
            }
        }

        private void DisposeDnsRefreshTimer()
        {
            this.dnsRefreshTimer?.Dispose();
        }
    }
}
