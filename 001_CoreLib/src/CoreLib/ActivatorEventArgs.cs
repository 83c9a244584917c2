/*
 * Tracks at most one attached collector and keeps its configuration name, trace interval and
 * persistence mode in step with local defaults, which hold values set while no collector is
 * attached. ViewDrive attaches a collector, seeds the shared Query time range from its data span
 * and subscribes nine collector events. Those events are re-raised as this class's own events or
 * forwarded to the trace graph view model and the DomainEditor built in the constructor.
 * ExitNetwork removes the same nine handlers and drops the collector, so the two lists must stay
 * paired. Query focus changes redraw the graph, hiding and showing the form saves and restores
 * live scrolling, and several methods export trace data to streams.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    public class ActivatorEventArgs : ControlLoader
    {
        /// <summary>
        /// Supplies the current license, which is passed to every SavePP2 export and sets the
        /// DomainEditor's mode in the constructor.
        /// </summary>
        public ILicenseService Licensing;

        #region Form State

        /// <summary>
        /// Used by UpdateFunction to set Query.MostRecentTrace on the UI thread with a 500 ms
        /// limit.
        /// </summary>
        private FunctionEditor _uiThreadRunner;

        public delegate void TextFile(bool isVisible);

        /// <summary>
        /// Raised with the new value after IsVisible actually changes.
        /// </summary>
        public event TextFile ListVector;

        private bool _isVisible = true;

        /// <summary>
        /// Hiding remembers whether live scrolling was on, and showing turns it back on only if it
        /// was; showing never turns it off. Example: live scrolling on, hide, then show gives live
        /// scrolling on again.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Without this return, a second hide would overwrite the remembered flag and raise
                // ListVector again.
                if (_isVisible == value) return;

                _isVisible = value;

                if (_isVisible) // form is now visible
                {
                    if (_liveScrollingWasOnAtLastVisibilityChange)
                        Query.IsLiveScrolling = true;
                }
                else // form is now hidden
                {
                    _liveScrollingWasOnAtLastVisibilityChange = Query.IsLiveScrolling;
                }

                if (ListVector != null) ListVector(_isVisible);
            }
        }

        /// <summary>
        /// Starts false, so showing the form before it was ever hidden leaves live scrolling alone.
        /// </summary>
        private bool _liveScrollingWasOnAtLastVisibilityChange;

        public FunctionEditor UIThreadRunner
        {
            get { return _uiThreadRunner; }
            private set { _uiThreadRunner = value; }
        }

        #endregion Form State

        #region Data Collector Details

        public event DockingPaneSite CloneCondition;

        public event FormInfo BuildNode;

        public event Action<string> ShowXmlFile;

        public event ClientHelper ClearMenuItem;

        public event EmulatorLoader BuildActivity;

        public event Action<IConfigurationChangedArgs> DeleteCommand;

        public event ClientConverter PrintConnection;

        public event Action EnableDatabase;

        public event Action DisconnectEditor;

        public event Action<SessionPersistenceMode> NavigateBookmark;

        private DomainEditor _tgvmCollection;

        public override DomainEditor ConcreteLoader
        {
            get { return _tgvmCollection; }
            protected set { _tgvmCollection = value; }
        }

        /// <summary>
        /// Fallback values used while no collector is attached; Open, SetUpdateTime and the
        /// collector change handlers keep them current so the getters work in both states.
        /// </summary>
        private string _defaultConfigurationName;

        private TimeSpan _defaultTraceInterval;

        /// <summary>
        /// Null means no pending mode; ClearStore sets it without a collector and ViewDrive pushes
        /// it to the next collector and clears it.
        /// </summary>
        private SessionPersistenceMode? _defaultSessionPersistenceMode;

        /// <summary>
        /// Starts at -1, so the first UncheckImage call with any real hub ID counts as a change.
        /// </summary>
        private long _prevHubUpdateId = -1L;

        private FormTable _traceGraphViewModel;

        #region Public Properties

        public bool HasCollector
        {
            get { return _dataCollector != null; }
        }

        public ICollector Collector
        {
            get { return _dataCollector; }
        }

        /// <summary>
        /// The single attached collector; ViewDrive refuses a second one and ExitNetwork sets it
        /// back to null.
        /// </summary>
        private ICollector _dataCollector;

        public IHost TargetHost
        {
            get { return _dataCollector != null ? _dataCollector.TargetHost : null; }
        }

        public IPAddress TargetIP
        {
            get { return _dataCollector != null ? _dataCollector.TargetHost.IPAddress : null; }
        }

        public string CollectorID
        {
            get { return _dataCollector != null ? _dataCollector.CollectorID : null; }
        }

        /// <summary>
        /// Returns null when no collector is attached.
        /// </summary>
        public string OpenSymbol()
        {
            return _dataCollector != null ? _dataCollector.GetConfigurationName() : null;
        }

        /// <summary>
        /// Without a collector it returns an already-completed null task, so callers can always
        /// await the result.
        /// </summary>
        public Task<string> ProcessMethod()
        {
            if (_dataCollector == null) return Task.FromResult<string>(null);
            return _dataCollector.GetConfigurationNameAsync();
        }

        public string OriginalTarget
        {
            get { return _dataCollector != null ? _dataCollector.OriginalTarget : null; }
        }

        public CollectorStatus Status
        {
            // Uninitialized stands in for the status whenever no collector is attached.
            get { return _dataCollector != null ? _dataCollector.GetStatus() : CollectorStatus.Uninitialized; }
        }

        public bool IsRunning
        {
            get { return _dataCollector != null ? _dataCollector.GetStatus() == CollectorStatus.Running : false; }
        }

        public bool IsIdle
        {
            // Also true when no collector is attached, because IsRunning is then false.
            get { return !IsRunning; }
        }

        public bool TargetIsIPV6
        {
            // False when there is no target IP.
            get { return TargetIP != null ? TargetIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 : false; }
        }

        #endregion Public Properties

        /// <summary>
        /// Stores the name as the default and forwards it to any attached collector;
        /// GetSettingsDirectory returns this same stored value.
        /// </summary>
        public override void Open(string value)
        {
            _defaultConfigurationName = value;
            if (HasCollector)
                _dataCollector.SetConfiguration(value);
        }

        public override TimeSpan GetUpdateTime()
        {
            return _defaultTraceInterval;
        }

        /// <summary>
        /// Same pattern as Open: stored locally for GetUpdateTime and forwarded to any attached
        /// collector.
        /// </summary>
        public override void SetUpdateTime(TimeSpan value)
        {
            _defaultTraceInterval = value;
            if (HasCollector)
                _dataCollector.SetTraceInterval(value);
        }

        /// <summary>
        /// With a collector the mode goes straight to it; otherwise it is cached and held as a
        /// pending default that ViewDrive applies on attach.
        /// </summary>
        public async Task ClearStore(SessionPersistenceMode value)
        {
            if (HasCollector)
                await _dataCollector.SetPersistenceMode(value);
            else
                CachedPersistentMode = _defaultSessionPersistenceMode = value;
        }

        /// <summary>
        /// Asks the collector and refreshes the cache; without one it returns the pending default,
        /// which may be null.
        /// </summary>
        public async Task<SessionPersistenceMode?> RegisterAssembly()
        {
            if (_dataCollector != null)
            {
                SessionPersistenceMode mode = await _dataCollector.GetPersistenceModeAsync();
                CachedPersistentMode = mode;
                return mode;
            }

            return _defaultSessionPersistenceMode;
        }

        public SessionPersistenceMode? CachedPersistentMode
        {
            get { return _cachedPersistentMode; }
            private set { _cachedPersistentMode = value; }
        }

        public override string GetSettingsDirectory()
        {
            return _defaultConfigurationName;
        }

        private long _lastAgentHubID
        {
            get { return _prevHubUpdateId; }
            set { _prevHubUpdateId = value; }
        }

        public long PrintAssembly()
        {
            return _lastAgentHubID;
        }

        /// <summary>
        /// Raises DisconnectEditor only when the hub ID changes. Example: stored -1, call with 7
        /// stores 7 and raises; a second call with 7 does nothing.
        /// </summary>
        public void UncheckImage(long id)
        {
            if (_lastAgentHubID != id)
            {
                _lastAgentHubID = id;
                DisconnectEditor?.Invoke();
            }
        }
        private SessionPersistenceMode? _cachedPersistentMode;

        public FormTable TraceGraphViewModel
        {
            get { return _traceGraphViewModel; }
            private set { _traceGraphViewModel = value; }
        }

        public string SessionID
        {
            get { return _dataCollector != null ? _dataCollector.SessionID : null; }
        }

        /// <summary>
        /// Expects an attached collector.
        /// </summary>
        public bool FreePlugin()
        {
            return _dataCollector.HasBeenPersisted();
        }

        /// <summary>
        /// Set as the DomainEditor's pane height provider; the string argument is ignored.
        /// </summary>
        private int InsertEmulator(IHost value, string _)
        {
            return FreeImage(value);
        }

        /// <summary>
        /// Handles DomainEditor.RemoveAspect. When no time graphs remain, Custom mode falls back to
        /// MostRecent and TimeGraph mode switches live scrolling on.
        /// </summary>
        private void SaveSelection(TemplateScope value)
        {
            _traceGraphViewModel.UpdateOptions();

            if (!ConcreteLoader.HasTimeGraphs)
            {
                if (Query.InteractionMode == ConditionManager.PackageConverter.Custom)
                    Query.InteractionMode = ConditionManager.PackageConverter.MostRecent;
                else if (Query.InteractionMode == ConditionManager.PackageConverter.TimeGraph)
                    Query.IsLiveScrolling = true;
            }
        }

        /// <summary>
        /// Handles Query focus changes. Because &amp;&amp; binds tighter than ||, ToDate and Custom
        /// always redraw, while TimeGraph and MostRecent redraw only when live scrolling is off or
        /// the collector is not running.
        /// </summary>
        private void DeployBitmap()
        {
            if (Query.InteractionMode == ConditionManager.PackageConverter.ToDate ||
                Query.InteractionMode == ConditionManager.PackageConverter.Custom ||
                (Query.InteractionMode == ConditionManager.PackageConverter.TimeGraph || Query.InteractionMode == ConditionManager.PackageConverter.MostRecent) && (!Query.IsLiveScrolling || !IsRunning))
            {
                _traceGraphViewModel.CleanXmlFile(Query.FocusRightTime);
            }
        }

        /// <summary>
        /// Handles collector host renames by updating the graph and raising CloneCondition for
        /// every host. When the host is the target host, its names are copied onto it before
        /// DeleteMenuItem is raised.
        /// </summary>
        protected virtual void SelectDockingPane(IHostNameResolutionArgs value)
        {
            _traceGraphViewModel.SaveSolution(
                value.HostID,
                value.AliasName,
                value.HostName);

            CloneCondition?.Invoke(value);

            // The right side is null when there is no target host, and a non-null host ID never
            // equals null.
            if (value.HostID == (TargetHost != null ? (int?)TargetHost.HostID : null))
            {
                TargetHost.AliasName = value.AliasName;
                TargetHost.HostName = value.HostName;

                DeleteMenuItem?.Invoke(TargetHost);
            }
        }

        public event Action<IHost> DeleteMenuItem;

        /// <summary>
        /// Per-trace handler that raises BuildActivity and passes the trace, with the current
        /// visibility, to the DomainEditor.
        /// </summary>
        protected virtual void UpdateFunction(ITraceEventArgs e)
        {
            BuildActivity?.Invoke(e);
            ConcreteLoader.DisableDockingPane(e, IsVisible);
            // MostRecentTrace only moves forward; an older trace date leaves it unchanged.
            if (Query.MostRecentTrace < e.TraceDate)
            {
                try
                {
                    UIThreadRunner.Invoke(() => Query.MostRecentTrace = e.TraceDate, TimeSpan.FromMilliseconds(500));
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { }
            }

            // Host rows are updated per trace only when the Query option is on.
            if (Query.InstantTraceGraphHostUpdates)
                _traceGraphViewModel.JoinToolbox(e.HostID, e.TraceDate, e.RouteHosts);
        }

        public int FreeImage(IHost host)
        {
            return TraceGraphViewModel.DeleteCommand(host);
        }

        public bool EditReference(IHost value)
        {
            // False when there is no target host.
            return TargetHost != null && TargetHost.HostID == value.HostID;
        }

        /// <summary>
        /// Ordinal match against the attached collector's ID; two nulls compare equal.
        /// </summary>
        private bool InsertComponent(string value)
        {
            return string.Equals(value, CollectorID, StringComparison.Ordinal);
        }

        #endregion Data Collector Details

        #region Timegraph Management


        public void OrderStream()
        {
            MethodQueue flags = ConcreteLoader.ReplaceVector(TargetHost, CollectorID);
        }

        /// <summary>
        /// A null proxy is ignored. Once attached, the collector's configuration ID and trace
        /// interval replace the local defaults.
        /// </summary>
        public void ViewDrive(ICollector proxy, bool updateHostListOnNewTraces = true)
        {
            if (proxy == null) return;

            // Only one collector at a time; callers must call ExitNetwork before attaching
            // another.
            if (_dataCollector != null)
                throw new Exception(MenuItemInfo.JoinDisk(3917));

            _dataCollector = proxy;
            _defaultConfigurationName = _dataCollector.GetConfigurationID();
            _defaultTraceInterval = _dataCollector.GetTraceInterval();

            // Collectors that need the entire data aggregated force a live time graph with a
            // five-minute period.
            if (_dataCollector.RequiresEntireDataAggregation())
            {
                Query.InteractionMode = ConditionManager.PackageConverter.TimeGraph;
                Query.TimeGraphPeriod = TimeSpan.FromMinutes(5);
                Query.IsLiveScrolling = true;
            }

            // Applies a persistence mode requested while no collector was attached, then clears
            // both the pending value and the cache.
            if (_defaultSessionPersistenceMode != null)
            {
                Task t = _dataCollector.SetPersistenceMode(_defaultSessionPersistenceMode.Value);

                _defaultSessionPersistenceMode = CachedPersistentMode = null;
            }

            IDateTimeRange dataTemporals = proxy.GetDataTemporals();
            dataTemporals.End.ToLocalTime();

            // The Query time range is seeded from the collector's data span.
            Query.OldestTrace = dataTemporals.Start;
            Query.MostRecentTrace = dataTemporals.End;
            Query.TimeGraphRightTime.ToLocalTime();

            // When false, no handlers are attached; ExitNetwork's removals are then no-ops, since
            // removing an unattached delegate does nothing.
            if (updateHostListOnNewTraces)
            {

                _dataCollector.TraceHopEvent += UpdateFunction;
                _dataCollector.HostHasAlertChanged += TestXmlFile;
                _dataCollector.HostNameChanged += SelectDockingPane;
                _dataCollector.StatusChanged += ClearProcess;
                _dataCollector.UINotice += IncreasePciture;
                _dataCollector.PersistenceModeChanged += Publish;
                _dataCollector.ConfigurationChanged += ReplaceTreeNode;
                _dataCollector.TraceIntervalChanged += ProcessConfig;
                _dataCollector.TargetHostChanged += TriggerClick;
            }

            // Announces the current mode, then gives the collector to the graph view model, then
            // raises EnableDatabase.
            NavigateBookmark?.Invoke(_dataCollector.GetPersistenceMode());


            TraceGraphViewModel.UpdateFunction(_dataCollector);

            EnableDatabase?.Invoke();
        }

        private void TriggerClick(ITargetHostChangedArgs obj)
        {
            // Forwards target host changes unchanged to ClearMenuItem subscribers.
            ClearMenuItem?.Invoke(obj);
        }

        private void TestXmlFile(IHostHasAlertChangedArgs obj)
        {
            TraceGraphViewModel.OpenStore(obj.HostID, obj.HasAlert);
        }

        /// <summary>
        /// Keeps the default name in step with the collector before notifying subscribers.
        /// </summary>
        private void ReplaceTreeNode(IConfigurationChangedArgs obj)
        {
            _defaultConfigurationName = obj.ConfigurationID;

            DeleteCommand?.Invoke(obj);
        }

        /// <summary>
        /// Keeps the default interval in step with the collector before notifying subscribers.
        /// </summary>
        private void ProcessConfig(ITraceIntervalChangedArgs obj)
        {
            _defaultTraceInterval = obj.Interval;

            PrintConnection?.Invoke(obj);
        }

        private void Publish(ISessionPersistenceModeChangedEventArgs obj)
        {
            NavigateBookmark?.Invoke(obj.NewMode);
        }

        private void IncreasePciture(string obj)
        {
            ShowXmlFile?.Invoke(obj);
        }

        /// <summary>
        /// Ignores status changes from other collectors. Running or Paused also triggers SplitIcon;
        /// BuildNode is raised for every status of this collector.
        /// </summary>
        private void ClearProcess(ICollectorStatusEventArgs value)
        {
            if (InsertComponent(value.CollectorID))
            {
                if (value.NewStatus == CollectorStatus.Running || value.NewStatus == CollectorStatus.Paused)
                {
                    SplitIcon();
                }
                BuildNode?.Invoke(value);
            }


        }

        /// <summary>
        /// Creates a trace through DataStore and attaches the resulting collector; a null lookup
        /// result leaves nothing attached.
        /// </summary>
        public async Task UnregisterDrive(string target, string customConfigurationName, TimeSpan collectorTraceInterval, long collectorPersistenceMode)
        {
            var newCollectorDescriptorId = await DataStore.CreateNewTraceOnSentinel(
                target,
                customConfigurationName,
                collectorTraceInterval,
                collectorPersistenceMode,
                true);

            var proxy = DataStore.GetCollectorByID(newCollectorDescriptorId);

            if (proxy != null)
            {
                // this will close our existing SemPointService connection and create a new 
                // one that is attached to the dataCollector we spawned above
                ViewDrive(proxy);
            }
        }

        /// <summary>
        /// Like UnregisterDrive, but looks the collector up asynchronously and passes no
        /// persistence mode.
        /// </summary>
        public async Task DisableOutline(string target, IPAddress targetAddress, string customConfigurationName, string defaultConfigurationName, TimeSpan defaultTraceInterval, bool attachToCollector)
        {
            var newCollectorDescriptorId = await DataStore.CreateNewTraceAsync(
                target,
                targetAddress,
                customConfigurationName,
                defaultConfigurationName,
                defaultTraceInterval,
                null,
                attachToCollector);

            var proxy = await DataStore.GetCollectorByIDAsync(newCollectorDescriptorId);
            if (proxy != null)
            {
                ViewDrive(proxy, true);
            }
        }

        /// <summary>
        /// Both dates left at default select the current focus range; the range is then clamped to
        /// the trace span. Example: only until set means since stays DateTime.MinValue and is
        /// raised to OldestTrace.
        /// </summary>
        public async Task RebuildWindow(Stream stream, int ngsID = -1, DateTime since = default(DateTime), DateTime until = default(DateTime))
        {
            if (default(DateTime) == since && default(DateTime) == until)
            {
                since = Query.FocusLeftTime;
                until = Query.FocusRightTime;
            }

            if (until > Query.MostRecentTrace)
                until = Query.MostRecentTrace;

            if (since < Query.OldestTrace)
                since = Query.OldestTrace;

            byte[] csv = await DataStore.SavePP2(CollectorID, since, until, ngsID, Licensing.GetCurrent());

            // The whole export is written at once; the stream is left open.
            stream.Write(csv, 0, csv.Length);
        }

        public async Task ResolveOutline(Stream stream)
        {
            // Default dates and -1 are passed through unclamped.
            byte[] csv = await DataStore.SavePP2(CollectorID, default(DateTime), default(DateTime), -1, Licensing.GetCurrent());

            stream.Write(csv, 0, csv.Length);
        }

        /// <summary>
        /// Disposing the writer also closes the caller's stream, so it cannot be written to
        /// afterwards.
        /// </summary>
        public void CleanMethod(Stream stream, bool useShortNames, string delimiter, long cngsCollectorId, long pati)
        {
            using (var w = new StreamWriter(stream, Encoding.UTF8))
            {
                string csv = _dataCollector.GetCsvString(useShortNames, delimiter, cngsCollectorId, pati);

                w.Write(csv);
            }
        }

        #endregion Timegraph Management

        /// <summary>
        /// Given to the trace graph view model to look up the target host; expects an attached
        /// collector.
        /// </summary>
        private IHost ExitPlugin()
        {
            return _dataCollector.TargetHost;
        }

        /// <summary>
        /// Given to the trace graph view model; the DomainEditor decides whether a host has a time
        /// graph.
        /// </summary>
        private bool ConnectStream(IHost host)
        {
            return ConcreteLoader.SaveSelection(host);
        }

        /// <summary>
        /// Exceptions from the graph view model and the DomainEditor both go to
        /// RaiseViewBookmarkEvent.
        /// </summary>
        private void ShowDeployment(Exception exception)
        {
            RaiseViewBookmarkEvent(exception);
        }

        private void LoadDockingPane(Exception exception)
        {
            RaiseViewBookmarkEvent(exception);
        }

        /// <summary>
        /// Throws when there is no collector or when it has a blank ID.
        /// </summary>
        public IHost ViewVector(int id)
        {
            if (!HasCollector)
                throw new Exception(MenuItemInfo.JoinDisk(3998));

            if (string.IsNullOrWhiteSpace(CollectorID))
                throw new Exception(MenuItemInfo.JoinDisk(4067));

            return Collector.GetHost(id);
        }



        /// <summary>
        /// Clears the graph and the DomainEditor first. The proxy is fetched again from DataStore
        /// by ID, and handlers are removed from that instance. The field is cleared even when the
        /// lookup finds nothing.
        /// </summary>
        public void ExitNetwork(bool closeCollector)
        {
            _traceGraphViewModel.SelectDockingPane();
            ConcreteLoader.LoadSolution();

            if (HasCollector && DataStore.GetCollectorByID(CollectorID) is ICollector proxy)
            {
                proxy.TraceHopEvent -= UpdateFunction;
                proxy.HostHasAlertChanged -= TestXmlFile;
                proxy.HostNameChanged -= SelectDockingPane;
                proxy.StatusChanged -= ClearProcess;
                proxy.UINotice -= IncreasePciture;
                proxy.PersistenceModeChanged -= Publish;
                proxy.ConfigurationChanged -= ReplaceTreeNode;
                proxy.TraceIntervalChanged -= ProcessConfig;
                proxy.TargetHostChanged -= TriggerClick;

                if (closeCollector)
                    proxy.Close(false);
            }

            _dataCollector = null;
        }

        /// <summary>
        /// The base is disposed first; the graph view model is then cleared and the DomainEditor
        /// detached.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            TraceGraphViewModel.SelectDockingPane();
            TraceGraphViewModel.InsertEmulator();

            ConcreteLoader.OrderStub -= LoadDockingPane;
            ConcreteLoader.OpenStub();
        }

        public IDateTimeRange DisableAspect()
        {
            // Throws when no collector is attached.
            if (!HasCollector)
                throw new Exception(MenuItemInfo.JoinDisk(4114));

            return Collector.GetDataTemporals();
        }

        public DateTime FirstStartedAt
        {
            // Default DateTime when no collector is attached.
            get { return Collector != null ? Collector.FirstStartedAt : default(DateTime); }
        }

        /// <summary>
        /// An uninitialized collector takes this object's defaults; an initialized one supplies its
        /// settings and hub ID to this object, which can raise DisconnectEditor. The view then
        /// switches to live time graph mode and attaches; this throws if a collector is already
        /// attached.
        /// </summary>
        public void UnregisterTextFile(ICollector collector)
        {
            if (collector == null)
                throw new Exception();

            var collectorStatus = collector.GetStatus();
            if (collectorStatus == CollectorStatus.Uninitialized)
            {

                collector.SetConfiguration(GetSettingsDirectory());
                collector.SetTraceInterval(GetUpdateTime());
            }
            else
            {
                Open(collector.GetConfigurationID());
                SetUpdateTime(collector.GetTraceInterval());
                UncheckImage(collector.HubSentinelID);
            }

            Query.IsLiveScrolling = true;
            Query.InteractionMode = ConditionManager.PackageConverter.TimeGraph;
            ViewDrive(collector, true);
            _traceGraphViewModel.CleanXmlFile(Query.FocusRightTime);
            _traceGraphViewModel.OrderStub();
        }

        public void ExitResource(int value)
        {
            // Both calls expect an attached collector.
            _dataCollector.ReResolveDnsName(value);
        }

        public void SplitAspect(IHost value, string newHostName)
        {
            _dataCollector.RenameHost(value.HostID, newHostName);
        }

        /// <summary>
        /// DataStore is set before any member that exports or looks up collectors can run. The
        /// graph view model receives the target-host and time-graph callbacks.
        /// </summary>
        public ActivatorEventArgs(IPingServer collectorHost, ILicenseService licenseService, DisplaySettings displaySettings, GeneralSettings generalSettings, DirectoryLoader collectorFlagsFactory, FunctionEditor uiThreadRunner) : base(collectorHost, displaySettings, generalSettings)
        {
            UIThreadRunner = uiThreadRunner;
            DataStore = collectorHost;
            Licensing = licenseService;

            this.ColDefs = collectorFlagsFactory.Allocate();
            this.DefaultColDefs = collectorFlagsFactory;

            TraceGraphViewModel = new FormTable(this, collectorFlagsFactory)
            {
                GetTargetHost = ExitPlugin,
                HostHasTimegraph = ConnectStream
            };
            TraceGraphViewModel.Allocate += ShowDeployment;

            // The DomainEditor's mode comes from the license current at construction.
            ConcreteLoader = new DomainEditor(collectorHost, this, false, Licensing.GetCurrent().EffectiveMode);
            ConcreteLoader.OrderStub += LoadDockingPane;
            ConcreteLoader.RemoveAspect += SaveSelection;
            ConcreteLoader.PaneHeightProvider = InsertEmulator;

            Query.FocusChanged += DeployBitmap;

            // set default trace interval from app settings
            _defaultTraceInterval = collectorHost.GetDefaultTraceInterval();
        }

        public MethodQueue SortTemplate(IHost host)
        {
            return ConcreteLoader.ReplaceVector(host, CollectorID);
        }

        /// <summary>
        /// Returns the target host's average latency over the current time-graph window and outputs
        /// the period used.
        /// </summary>
        public float AddMenuItem(out TimeSpan timeGraphSpan)
        {
            timeGraphSpan = Query.TimeGraphPeriod;
            return _dataCollector.GetTargetHostAverageLatency(Query.TimeGraphLeftTime, Query.TimeGraphRightTime);
        }

        /// <summary>
        /// Null IDs request stats for all hosts; a non-null result gets the current stat
        /// definitions attached.
        /// </summary>
        public IRouteHostStats DetachDirectory(int[] ids, DateTime leftTime, DateTime rightTime)
        {
            IRouteHostStats traceStats;
            if (ids != null)
                traceStats = _dataCollector.GetTraceStatsByHostIDs(ids, leftTime, rightTime, ColDefs.StatDefs.LoadSolution());
            else
                traceStats = _dataCollector.GetTraceStats(leftTime, rightTime, ColDefs.StatDefs.LoadSolution());

            if (traceStats != null) traceStats.SetStatDefs(ColDefs.StatDefs);

            return traceStats;
        }

        public void FormatNode()
        {
            var status = _dataCollector.Start();
        }

        public void EditToolbar()
        {
            // Pausing is skipped unless a collector is attached and running.
            if (HasCollector && _dataCollector.GetStatus() == CollectorStatus.Running)
            {
                var status = _dataCollector.Pause();
            }
        }

        private void SplitIcon()
        {
            // Called from ClearProcess when this collector starts running or pauses.
            ConcreteLoader.ViewBookmark();
        }
    }
}
