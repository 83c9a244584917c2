using Remoting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib {

	public partial class EmulatorOptions : RemotableService, Seldevel.Controller.IPingServer, IDisposable {
		public const int propStoreLength = 1000;
		public const int activeData = 1000;
		public const int firstContainer = 500000;

		private readonly CancellationTokenSource contextCache = new CancellationTokenSource();
		private readonly AutoResetEvent columnKeyPriority = new AutoResetEvent(false);

		private readonly FunctionManager functionManager;
		private readonly bool logMap = true;
		private readonly ConcurrentDictionary<string, FunctionFactory> uri = new ConcurrentDictionary<string, FunctionFactory>();

		private readonly NodeStack emulatorReportContext = new NodeStack(true);

		private List<FileInvoker> fileInvokers;
		private FileInvoker fileInvoker;
		private Seldevel.Persistence.ISquad squad;
		private Seldevel.Persistence.ISquad otherSquad;
		public PathLoader FirstPathLoader;
		public PathLoader SecondPathLoader;

		public EmulatorOptions(FunctionManager propStoreLength, Remoting.IServerTransport activeData, Seldevel.Settings.SettingStorage firstContainer,
				DriveEventArgs sessionCache, Action childUri, Action activeCancel = null, bool logMap = true) : base(activeData, MenuItemInfo.JoinDisk(69025), true) {
			this.functionManager = propStoreLength;
			this.logMap = logMap;
			SettingStorage = firstContainer;
			SettingStorage.GetServerSettings();

			Seldevel.Settings.ServerConfiguration defaultConfig = SettingStorage.GetServerConfiguration(PageInfo.pageHtml);
			DefaultConfigurationID = defaultConfig.ID;
            DefaultTraceInterval = defaultConfig.Engine.TraceInterval;

			if (!System.IO.Directory.Exists(SaveSelection))
				System.IO.Directory.CreateDirectory(SaveSelection);
			configHighlightContext = new SettingStorage(SaveSelection, WindowEventArgs.propStoreLength);
			configHighlightContext.GetLastEffectiveMode = DefaultLastEffectiveMode;

			SaveSolution = new ResourceEditor(childUri, activeCancel);
			SaveSolution.JoinDisk += AllocateImage;
			ReplaceControl = new Seldevel.Controller.MagHubService(SettingStorage.GetCloudSettings(), () => SettingStorage.SaveServerSettings(SettingStorage.GetServerSettings()), functionManager.Allocate);
			ReplaceControl.UpdateMagHubClients(false);

			Collectors = new ConcurrentDictionary<string, FunctionFactory>();
			fileInvokers = new List<FileInvoker>();

			cleanCommit = new AspectAttribute(
				contextCache, columnKeyPriority,
				AllocateImage, () => EffectiveMode(), () => new List<FunctionFactory>(Collectors.Values).ToArray());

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

		protected virtual void JoinDisk(ITraceEventArgs propStoreLength) { if (UpdateOptions != null) UpdateOptions(propStoreLength); if (propStoreLength.TraceComplete && ClearMenuItem != null) ClearMenuItem(propStoreLength); }
		protected virtual void RemoveAspect(INextTraceStartedEventArgs propStoreLength) { if (DeleteCommand != null) DeleteCommand(propStoreLength); }
		protected virtual void Allocate(ITraceEventArgs propStoreLength) { if (ClearMenuItem != null) ClearMenuItem(propStoreLength); }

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

		private Func<LicenseStatusMode> effectiveMode = DefaultEffectiveMode;
		public Func<LicenseStatusMode> EffectiveMode { get { return effectiveMode; } set { effectiveMode = value; } }

		public Func<AssistantFactory> GetCurrentLicense { get; set; }

		private Dictionary<string, Seldevel.Model.ProgressInfo> progressInfos = new Dictionary<string, Seldevel.Model.ProgressInfo>();
		private Dictionary<string, ImageSet> imageSets = new Dictionary<string, ImageSet>();

		private Func<DiskSerializer> diskSerializerFactory;

		public PartitionConverter DnsResolver { get; set; }
		public ToolboxSerializer SetExceptionBundleSystemStates { get; set; }
		
		private ActionQueue actionQueue = new ActionQueue();

		private List<FunctionFactory> functionFactories = new List<FunctionFactory>();

		private System.Threading.AutoResetEvent readyEvent = new System.Threading.AutoResetEvent(true);

		public void CleanStub(Func<DiskSerializer> propStoreLength) {
			diskSerializerFactory = propStoreLength;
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

		public void CloseCollector(string collectorID)
		{
			FunctionFactory collector;
			if (Collectors.TryRemove(collectorID, out collector) || uri.TryRemove(collectorID, out collector))
				CloseCollector(collector, false);
		}

		/// <summary> A collector's session changed: save the running collectors' list of the squad. </summary>
		internal void UncheckImage(FunctionFactory collector) { SaveCollectorSession(collector); }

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
	}
}
