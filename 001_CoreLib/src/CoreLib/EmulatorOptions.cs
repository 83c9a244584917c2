/*
 * Hosts a remotable service that, when constructed, reads the server settings and default
 * configuration, opens an app-settings store in a "pulsars" folder, and hooks a MagHub controller
 * service and a session-storage object to its own handlers. Collectors live in two concurrent
 * dictionaries keyed by collector ID. A squad's summaries live in a locked list plus one All
 * Targets summary. Starting a squad, or opening one that exists and is not already open, first
 * closes the current squad, then restores or creates its sessions and summaries and raises
 * list-changed events. On the sentinel side, each LND request GUID owns one ImageSet until a stop
 * arrives or the set raises its own event.
 */
using Remoting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib {

	public partial class EmulatorOptions : RemotableService, Seldevel.Controller.IPingServer, IDisposable {
		/// <summary>
		/// The constructor, JoinDisk, RemoveAspect and Allocate all use these names for their
		/// parameters, so inside those methods the names mean the arguments and not these values.
		/// </summary>
		public const int propStoreLength = 1000;
		public const int activeData = 1000;
		public const int firstContainer = 500000;

		/// <summary>
		/// Both are handed to the AspectAttribute built in the constructor as its first two
		/// arguments.
		/// </summary>
		private readonly CancellationTokenSource contextCache = new CancellationTokenSource();
		private readonly AutoResetEvent columnKeyPriority = new AutoResetEvent(false);

		private readonly FunctionManager functionManager;
		private readonly bool logMap = true;
		/// <summary>
		/// A second collector map, separate from Collectors. CloseCollector searches it only after
		/// Collectors, and DisconnectComponent returns its live Values collection.
		/// </summary>
		private readonly ConcurrentDictionary<string, FunctionFactory> uri = new ConcurrentDictionary<string, FunctionFactory>();

		private readonly NodeStack emulatorReportContext = new NodeStack(true);

		/// <summary>
		/// Holds the squad's summaries other than All Targets. OpenSquad adds to it under a lock on
		/// the list itself.
		/// </summary>
		private List<FileInvoker> fileInvokers;
		/// <summary>
		/// The current squad's All Targets summary, replaced on each call to OpenAllTargetsSummary.
		/// </summary>
		private FileInvoker fileInvoker;
		/// <summary>
		/// The running squad, or null when none is open. SaveActivity, OpenSquad and DeleteSquad
		/// match stored squads against it by Guid.
		/// </summary>
		private Seldevel.Persistence.ISquad squad;
		private Seldevel.Persistence.ISquad otherSquad;
		public PathLoader FirstPathLoader;
		public PathLoader SecondPathLoader;

		/// <summary>
		/// The order matters. Server settings are read before the default configuration. The
		/// pulsars folder exists before its store is opened. Handlers are subscribed before
		/// UpdateMagHubClients runs. Collectors is assigned before anything can call the
		/// AspectAttribute lambdas that read it.
		/// </summary>
		public EmulatorOptions(FunctionManager propStoreLength, Remoting.IServerTransport activeData, Seldevel.Settings.SettingStorage firstContainer,
				DriveEventArgs sessionCache, Action childUri, Action activeCancel = null, bool logMap = true) : base(activeData, MenuItemInfo.JoinDisk(69025), true) {
			this.functionManager = propStoreLength;
			this.logMap = logMap;
			SettingStorage = firstContainer;
			// Called for its effect before the configuration is read; its return value is not
			// used.
			SettingStorage.GetServerSettings();

			Seldevel.Settings.ServerConfiguration defaultConfig = SettingStorage.GetServerConfiguration(PageInfo.pageHtml);
			DefaultConfigurationID = defaultConfig.ID;
            DefaultTraceInterval = defaultConfig.Engine.TraceInterval;

			// The settings store is opened on this folder, so the folder must exist first.
			// CreateDirectory also creates any missing parent folders.
			if (!System.IO.Directory.Exists(SaveSelection))
				System.IO.Directory.CreateDirectory(SaveSelection);
			configHighlightContext = new SettingStorage(SaveSelection, WindowEventArgs.propStoreLength);
			// DefaultLastEffectiveMode reads EffectiveMode each time it is called, so a later
			// replacement of EffectiveMode is seen through this delegate too.
			configHighlightContext.GetLastEffectiveMode = DefaultLastEffectiveMode;

			SaveSolution = new ResourceEditor(childUri, activeCancel);
			SaveSolution.JoinDisk += AllocateImage;
			// The second argument is a callback that saves whatever GetServerSettings returns at
			// the moment the callback runs.
			ReplaceControl = new Seldevel.Controller.MagHubService(SettingStorage.GetCloudSettings(), () => SettingStorage.SaveServerSettings(SettingStorage.GetServerSettings()), functionManager.Allocate);
			ReplaceControl.LndRequestReceived += OnLndRequest;
			// A stop message is keyed by the same request GUID that OnLndRequest used, so StopLnd
			// finds the matching ImageSet.
			ReplaceControl.LndStopReceived += stop => StopLnd(stop.RequestGuid);
			ReplaceControl.SessionRequested += OnSessionRequested;
			ReplaceControl.UpdateMagHubClients(false);

			Collectors = new ConcurrentDictionary<string, FunctionFactory>();
			fileInvokers = new List<FileInvoker>();

			// The last two lambdas are evaluated on every call. One returns the current licence
			// mode. The other copies Collectors.Values into a new array, so later changes to the
			// dictionary do not alter an array already returned.
			cleanCommit = new AspectAttribute(
				contextCache, columnKeyPriority,
				AllocateImage, () => EffectiveMode(), () => new List<FunctionFactory>(Collectors.Values).ToArray());

			// Session storage drives collector lifetime: persisted and deleted sessions reach
			// their handlers, and OrderStub closes the collectors.
			driveEvents = sessionCache;
			driveEvents.RemoveAspect += OnSessionPersisted;
			driveEvents.Allocate += OnSessionDeleted;
			driveEvents.OrderStub += CloseCollectors;
			if (this.logMap)
				PrintAssembly();
		}

		public string DefaultConfigurationID { get; private set; }
		public System.TimeSpan DefaultTraceInterval { get; private set; }

		public Seldevel.Controller.MagHubService ReplaceControl { get; private set; }
		public ResourceEditor SaveSolution { get; private set; }

		public event FormInfo CollectionStatusEvent;

		public event ImageStack SettingsChangedEvent;

		public event DatabaseService JoinToolbox;

		public event System.Action<System.Exception> CleanXmlFile;

		public event System.Action<System.Exception> IncreaseConfig;

		public event System.Action<FunctionFactory> ReplaceVector;

		public event GroupToken SessionPersistenceUpdated;

		public event DeploymentDictionary SquadListUpdated;

		public event RegistryStack SquadStartedRunning;

		public event MethodTable SummaryListUpdated;

		public event ImageCollection MagnetoClientChanged;

		public event ImageLoader MagnetoConnectionChanged;

		public event ProcessConverter SentinelConnectionChanged;

		public event OptionsDictionary MagnetoSentinelOnlineStatusChanged;

		public event PluginAttribute MagnetoClientConnectionChanged;

		public event PaneFactory SentinelOfflineNotification;

		public event PageContext SentinelLndDeviceDataReceived;

		public event SolutionEditor MagHubProtocolConfigured;

		public event IconTree MagHubMessageNeedsDisplayed;

		public event EmulatorLoader UpdateOptions;
		public event TextFileToken ClearMenuItem;
		public event DialogScope DeleteCommand;
		private readonly DriveEventArgs driveEvents;

		/// <summary>
		/// UpdateOptions fires for every trace event, and ClearMenuItem fires only once
		/// TraceComplete is true. Allocate below fires ClearMenuItem unconditionally.
		/// </summary>
		protected virtual void JoinDisk(ITraceEventArgs propStoreLength) { if (UpdateOptions != null) UpdateOptions(propStoreLength); if (propStoreLength.TraceComplete && ClearMenuItem != null) ClearMenuItem(propStoreLength); }
		protected virtual void RemoveAspect(INextTraceStartedEventArgs propStoreLength) { if (DeleteCommand != null) DeleteCommand(propStoreLength); }
		protected virtual void Allocate(ITraceEventArgs propStoreLength) { if (ClearMenuItem != null) ClearMenuItem(propStoreLength); }

		/// <summary>
		/// The primary collector map; GetCollectorSessionData and the AspectAttribute snapshot both
		/// read its values.
		/// </summary>
		protected ConcurrentDictionary<string, FunctionFactory> Collectors { get; private set;  }

		/// <summary> Gets the cached Stat Definitions  </summary>
		public NodeStack StatDefs { get { return emulatorReportContext; } }

		#region settings

		/// <summary> Gets the pulsars folder. </summary>
		/// <value> The pulsars folder. </value>
		public string SaveSelection { get { return Path.Combine(FormFactory.ProductInfo.AppDataFolder, "pulsars"); } }

		public Seldevel.Settings.SettingStorage SettingStorage { get; private set; }

		/// <summary> Gets the app settings. </summary>
		/// <value> The app settings. </value>
		public Seldevel.Settings.SettingStorage PrintOutline { get { return configHighlightContext; } }

		private readonly Seldevel.Settings.SettingStorage configHighlightContext;
		#endregion

		private readonly AspectAttribute cleanCommit;

		/// <summary>
		/// Until a caller assigns EffectiveMode, every licence check sees Free.
		/// </summary>
		private Func<LicenseStatusMode> effectiveMode = DefaultEffectiveMode;
		public Func<LicenseStatusMode> EffectiveMode { get { return effectiveMode; } set { effectiveMode = value; } }

		public Func<AssistantFactory> GetCurrentLicense { get; set; }

		private Dictionary<string, Seldevel.Model.ProgressInfo> progressInfos = new Dictionary<string, Seldevel.Model.ProgressInfo>();
		/// <summary>
		/// Keyed by LND request GUID; every read and write happens under a lock on this dictionary.
		/// </summary>
		private Dictionary<string, ImageSet> imageSets = new Dictionary<string, ImageSet>();

		private Func<DiskSerializer> diskSerializerFactory;

		public PartitionConverter DnsResolver { get; set; }
		public ToolboxSerializer SetExceptionBundleSystemStates { get; set; }
		
		private ActionQueue actionQueue = new ActionQueue();

		private List<FunctionFactory> functionFactories = new List<FunctionFactory>();

		private System.Threading.AutoResetEvent readyEvent = new System.Threading.AutoResetEvent(true);

		/// <summary>
		/// OnLndRequest invokes this factory for each new ImageSet, so it must be set before the
		/// first new LND request arrives.
		/// </summary>
		public void CleanStub(Func<DiskSerializer> propStoreLength) {
			diskSerializerFactory = propStoreLength;
		}

		/// <summary> Sentinel side: a controller's LND request runs a discovery here; the same request again keeps it from going idle. </summary>
		private void OnLndRequest(MagHubShared.Messaging.Messages.MagnetoMessages.LndRequestMessage request) {
			// Lookup and insert share one lock, so two concurrent requests with the same GUID
			// create one set. A repeated request only calls OrderStub on the existing set.
			lock (imageSets) {
				ImageSet imageSet;
				if (imageSets.TryGetValue(request.RequestGuid, out imageSet)) {
					imageSet.OrderStub();
					return;
				}
				imageSet = imageSets[request.RequestGuid] = new ImageSet(request, ReplaceControl.SentinelClient, diskSerializerFactory());
				// When the set raises JoinDisk, it removes and disposes itself through StopLnd.
				imageSet.JoinDisk += () => StopLnd(request.RequestGuid);
			}
		}

		/// <summary> Sentinel side: stops a discovery (the controller's LND stop, or 20 s idle). </summary>
		private void StopLnd(string requestGuid) {
			// The entry is removed under the lock but disposed outside it. An unknown or
			// already-stopped GUID simply returns, so a second stop for the same request does
			// nothing.
			ImageSet imageSet;
			lock (imageSets) {
				if (!imageSets.TryGetValue(requestGuid, out imageSet))
					return;
				imageSets.Remove(requestGuid);
			}
			imageSet.Dispose();
		}

		public ICollection<FunctionFactory> DisconnectComponent() { return uri.Values; }

		private Dialog dialog;

		/// <summary> The licence mode until the licence service sets EffectiveMode: Free. </summary>
		private static LicenseStatusMode DefaultEffectiveMode() { return LicenseStatusMode.Free; }

		private LicenseStatusMode DefaultLastEffectiveMode() { return EffectiveMode(); }

		/// <summary> Writes the service's version to the trace log at start. </summary>
		private void PrintAssembly() { System.Diagnostics.Trace.WriteLine(GetServerVersion()); }

		public string GetServerVersion() { return typeof(EmulatorOptions).Assembly.GetName().Version.ToString(); }

		/// <summary> True only with a storage that keeps sessions (the in-memory one does not). </summary>
		public bool IsPersistenceInitialized() { return driveEvents != null && driveEvents.OpenStub(); }

		/// <summary>
		/// Because || short-circuits, uri is searched only when Collectors lacks the ID. An ID
		/// present in both maps is removed from Collectors alone, and an ID in neither does
		/// nothing.
		/// </summary>
		public void CloseCollector(string collectorID)
		{
			FunctionFactory collector;
			if (Collectors.TryRemove(collectorID, out collector) || uri.TryRemove(collectorID, out collector))
				CloseCollector(collector, false);
		}

		/// <summary> A collector's session changed: save the running collectors' list of the squad. </summary>
		internal void UncheckImage(FunctionFactory collector) { SaveCollectorSession(collector); }

		/// <summary>
		/// Returns silently when either the summary or the collector cannot be found. The host is
		/// looked up on the collector by its ID.
		/// </summary>
		public void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID)
		{
			var summary = (FileInvoker)FindSummaryByUniqueID(summaryUniqueID);
			var collector = GetCollectorByID(collectorID);
			if (summary == null || collector == null)
				return;
			summary.OrderStub(collector, collector.GetHost(hostID));
		}

		#region event helpers

		private void AllocateImage(Exception propStoreLength) { if (JoinToolbox != null) JoinToolbox(propStoreLength); }
		private void InsertEmulator(Exception propStoreLength) { if (IncreaseConfig != null) IncreaseConfig(propStoreLength); }

		#endregion
			#region squads, aggregation and diagnostics

		/// <summary> Aggregate a loaded session that has no aggregates stored yet (see GetCollectorForExistingSession). </summary>
		private readonly bool awv = true;

		private ProgressInfo aggregationProgress;

		public event Dialog AggregationProcessStateChanged;

		/// <summary> The progress of the running aggregation, or null when none runs. </summary>
		public IProgressInfo GetAggregationProcessInfo() { return aggregationProgress; }

		/// <summary> Aggregates the stored samples of a loaded session in the background, reporting its progress. </summary>
		private void FreePlugin(FunctionFactory collector)
		{
			// Runs on the thread pool. The new ProgressInfo is stored in aggregationProgress, so
			// GetAggregationProcessInfo can return it while the work runs.
			Task.Run(() =>
			{
				// The local copy lets the finally block dispose this exact instance after the
				// field has been set back to null.
				var progress = aggregationProgress = new ProgressInfo(Transport);
				AggregationProcessStateChanged?.Invoke(new Seldevel.Controller.AggregationProcessState { Started = true });
				try
				{
					collector.UnregisterNetwork(progress);
				}
				catch (Exception ex)
				{
					// An exception from the aggregation is reported through CleanXmlFile and does
					// not escape the task.
					CleanXmlFile?.Invoke(ex);
				}
				finally
				{
					aggregationProgress = null;
					progress.Dispose();
					AggregationProcessStateChanged?.Invoke(new Seldevel.Controller.AggregationProcessState { Started = false });
				}
			});
		}

		/// <summary> The database's integrity report; the in-memory storage has no database. </summary>
		public string[] GetDatabaseIntegrity()
		{
			// Only a StreamService storage yields a report; any other storage, including the
			// in-memory one, yields an empty array.
			var storage = driveEvents as StreamService;
			if (storage != null)
				return storage.ViewBookmark();
			return new string[0];
		}

		public Seldevel.Controller.ICollectorSessionData[] GetCollectorSessionData()
		{
			// Returns a snapshot of one collector and session ID pair per entry in Collectors.
			return Collectors.Values.Select(c => new Seldevel.Controller.CollectorSessionData { CollectorID = c.CollectorID, SessionID = c.SessionID }).ToArray();
		}

		/// <summary> The running squad among the stored ones. </summary>
		private bool SaveActivity(Seldevel.Persistence.ISquad stored) { return squad != null && stored.Guid == squad.Guid; }

		/// <summary> A stored session of this Magneto that no collector has loaded. </summary>
		private bool ViewDrive(Seldevel.Persistence.ISessionSnapshot session) { return EditToolbar(session.SessionID) == null; }

		/// <summary>
		/// OpenAllTargetsSummary reads squad.DbID, so it runs only after the new squad has been
		/// passed to SquadStorage.Allocate.
		/// </summary>
		public Seldevel.Persistence.ISquad StartNewSquad(string description)
		{
			CloseDownSquad();
			squad = new Seldevel.Persistence.Squad { Guid = Guid.NewGuid(), CreatedTimestamp = DateTime.UtcNow, Description = description, IsNewlyCreated = true, IsCurrentlyRunning = true };
			driveEvents.SquadStorage.Allocate(squad);
			OpenAllTargetsSummary(null);
			SquadStartedRunning?.Invoke(squad);
			SquadListUpdated?.Invoke();
			return squad;
		}

		/// <summary>
		/// Returns SquadNotFound for an unknown GUID and AlreadyOpen when the GUID is the running
		/// squad; in both cases the current squad stays open.
		/// </summary>
		public Seldevel.Controller.OpenSquadResult OpenSquad(string squadGuid)
		{
			var stored = driveEvents.SquadStorage.UpdateFunction(squadGuid);
			if (stored == null)
				return new Seldevel.Controller.OpenSquadResult { Status = Seldevel.Controller.OpenSquadResultStatus.SquadNotFound };
			if (squad != null && squad.Guid == stored.Guid)
				return new Seldevel.Controller.OpenSquadResult { Status = Seldevel.Controller.OpenSquadResultStatus.AlreadyOpen };

			CloseDownSquad();
			squad = stored;
			squad.IsCurrentlyRunning = true;
			// Each stored session is reloaded without being started; sessions whose collector
			// comes back null are skipped. A stored TraceInterval of 5000 becomes 5 seconds, while
			// 0 keeps the collector's own interval. RunningState 1 starts the collector, 2 calls
			// AdminAppropriation(true), and any other value leaves it loaded but idle.
			foreach (var session in driveEvents.SquadStorage.OrderStub(squad.DbID))
			{
				var collector = GetCollectorForExistingSession(session.SessionID, false);
				if (collector == null)
					continue;
				if (session.TraceInterval > 0)
					collector.SetTraceInterval(TimeSpan.FromMilliseconds(session.TraceInterval));
				if (session.RunningState == 1)
					collector.Start();
				else if (session.RunningState == 2)
					collector.AdminAppropriation(true);
			}

			var summaries = driveEvents.SquadStorage.LoadSolution(squad.DbID);
			// When no stored summary has IsAllTargets set, FirstOrDefault yields null and
			// OpenAllTargetsSummary creates and stores a new one.
			OpenAllTargetsSummary(summaries.FirstOrDefault(s => s.IsAllTargets));
			foreach (var stub in summaries.Where(s => !s.IsAllTargets))
			{
				var summary = new FileInvoker(this, false, Transport, stub.Description, stub.Guid.ToString()) { DbID = stub.DbID };
				// A null entry list counts as empty. When an entry's session is not loaded, the
				// collector is null, and the ?. operator passes a null host along with it.
				foreach (var entry in stub.Entries ?? new List<Seldevel.Persistence.ISquadSummaryEntry>())
				{
					var collector = EditToolbar(entry.SessionID);
					summary.OrderStub(collector, collector?.GetHost(entry.HostID), entry.DbID);
				}
				lock (fileInvokers)
				{
					fileInvokers.Add(summary);
				}
				// OnSummaryChanged and OnSummaryRenamed are attached after the stored entries have
				// been added.
				summary.SummaryChanged += OnSummaryChanged;
				summary.SummaryRenamed += OnSummaryRenamed;
			}

			SquadStartedRunning?.Invoke(squad);
			SquadListUpdated?.Invoke();
			SummaryListUpdated?.Invoke();
			return new Seldevel.Controller.OpenSquadResult { Status = Seldevel.Controller.OpenSquadResultStatus.Success };
		}

		/// <summary> The squad's All Targets summary: the stored one, or a new one kept with the squad. </summary>
		private void OpenAllTargetsSummary(Seldevel.Persistence.ISquadSummary stored)
		{
			// A new All Targets summary is stored under the current squad's DbID, so squad must
			// already be set.
			if (stored == null)
			{
				stored = new Seldevel.Persistence.SquadSummary { Guid = Guid.NewGuid(), Description = MenuItemInfo.JoinDisk(68238), SquadDbID = squad.DbID, IsAllTargets = true };
				driveEvents.SquadStorage.OpenStub(stored);
			}
			fileInvoker = new FileInvoker(this, true, Transport, stored.Description, stored.Guid.ToString()) { DbID = stored.DbID };
			fileInvoker.SummaryRenamed += OnSummaryRenamed;
		}

		private bool lndDataForwarded;

		/// <summary> Before the first LND request: the device data the sentinels send back goes to the clients. </summary>
		private void OpenPlugInSet()
		{
			// The flag ensures the LndDataReceived handler is attached at most once. Nothing is
			// attached while ReplaceControl is null.
			if (lndDataForwarded || ReplaceControl == null)
				return;
			lndDataForwarded = true;
			ReplaceControl.LndDataReceived += message =>
			{
				// A null device list counts as empty; otherwise each device raises its own event
				// tagged with the sentinel's ID.
				foreach (var device in message.LndDevices ?? new MagHubShared.Messaging.Messages.SentinelMessages.LndDeviceData[0])
				{
					SentinelLndDeviceDataReceived?.Invoke(new Seldevel.Controller.SentinelLndDeviceDataArgs
					{
						SentinelID = message.SentinelID,
						IP = device.IP,
						Hostname = device.Hostname,
						MacAddress = device.MacAddress,
						MacVendorInfo = device.MacVendorInfo,
						ResponseLatency = device.ResponseLatency,
						Descriptions = device.Descriptions,
						DiscoveryProtocols = device.DiscoveryProtocols,
					});
				}
			};
		}

		/// <summary>
		/// An unknown GUID, or the squad that is currently running, is ignored without raising any
		/// event.
		/// </summary>
		public void DeleteSquad(string squadGuid)
		{
			var stored = driveEvents.SquadStorage.UpdateFunction(squadGuid);
			if (stored == null || (squad != null && squad.Guid == stored.Guid))
				return;
			driveEvents.SquadStorage.RemoveAspect(stored.DbID);
			SquadListUpdated?.Invoke();
		}

		#endregion
	}
}
