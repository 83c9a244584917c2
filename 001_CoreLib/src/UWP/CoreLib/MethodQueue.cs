/*
 * Holds the time window, cached latency buckets and axis scaling behind one host's latency graph,
 * and raises events when any of them change. SaveSelection binds it to a collector and host,
 * subscribes to their events and hooks SelectDockingPane so every view change wakes a background
 * loader through an AutoResetEvent. CleanStub starts that loader, which runs DeployBitmap: it
 * snapshots the window under the lock on the shared bucket store, queries the collector and merges
 * the result back in ExecutePrepare. OpenPlugin reads the same store under the same lock to fill
 * the plot slots and raise MaxLatency, and FreeServer turns that maximum into gridline heights.
 * Dispose unsubscribes, cancels and sets the event so the loader loop can end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils;
using Seldevel.Controller;
using Seldevel.Utils;
using System.Threading;

namespace CoreLib
{
	public partial class MethodQueue : IDisposable
	{
		/// <summary>
		/// Compared on each set so OpenStub and GenerateAction fire only on a real change.
		/// </summary>
		private int hopNumber;
		private TimeSpan viewPeriod;
		/// <summary>
		/// Zero ticks (the default DateTime) means "no fixed right edge": the ViewRightTime getter
		/// then returns the current UTC time instead.
		/// </summary>
		private DateTime viewRightTime;
		private DateTime mostRecentTime;
		/// <summary>
		/// Lower bound used by SaveSolution, which lets the left edge run at most 20% of the view
		/// period before it.
		/// </summary>
		private DateTime oldestPossibleTime;
		/// <summary>
		/// Set to -1 by SaveSelection without raising any event; the property setter ignores zero
		/// and unchanged values.
		/// </summary>
		private float maxLatency;
		/// <summary>
		/// Reused buffer of PlotPointCount + 2 slots that OpenPlugin resets and refills on each
		/// call; callers hold the same array, so its contents change on the next call.
		/// </summary>
		private AspectOptions[] plotPoints;
		/// <summary>
		/// Guards CleanStub so later calls do not start another loader task while it is set.
		/// </summary>
		private bool backgroundLoadActive;
		private ResourceQueue tickMarks;
		private FunctionEditor invokeOntoMainThread;
		/// <summary>
		/// Receives any exception the loader loop does not handle itself.
		/// </summary>
		private DatabaseService dispatcherException;
		/// <summary>
		/// Raised with true before ExecutePrepare queries the collector and with false after the
		/// merge.
		/// </summary>
		private Builder removeAspect;
		private Action allocate;
		/// <summary>
		/// When assigned, its return value replaces MaxLatency as the graph top in CleanXmlFile.
		/// </summary>
		public BitmapManager prepareBitmap;
		private ActivatorStream addUserDelegate;
		private ConnectionSettings selectedItemDelegate;
		private ActivityHelper addUpdateDelegate;
		private PartitionSite addIntervalDelegate;
		private EventHandler<ushort> addHopNumberDelegate;
		private Action addSolutionDelegate;
		private Seldevel.Controller.ICollector collector;
		private DockingPaneScope addSelectionDelegate;
		private Action<MethodQueue> addResetDelegate;
		/// <summary>
		/// Starts true so the first comment lookup fetches from the collector; set again when the
		/// collector is replaced or its comments change.
		/// </summary>
		private bool commentsInvalid = true;
		private ConditionManager graphTemporals;
		private Seldevel.Model.IHost host;
		private string key;
		private string lastHostName = string.Empty;
		/// <summary>
		/// Stays -1 until a positive value is assigned; DeployBitmap does nothing while it is not
		/// positive.
		/// </summary>
		private int plotPointCount = -1;
		/// <summary>
		/// Its propStoreLength is both the bucket store, keyed by tick time, and the lock object
		/// shared by the loader, the snapshot code and the readers.
		/// </summary>
		private ConfigDictionary dictionary = new ConfigDictionary();
		private IList<Seldevel.Model.IComment> comments = new List<Seldevel.Model.IComment>();
		/// <summary>
		/// The window of the last completed load; DeployBitmap skips a load when a new snapshot
		/// does not differ from it.
		/// </summary>
		private WindowSettings currentSettings = new WindowSettings();
		/// <summary>
		/// Created signalled, so the loader's first WaitOne returns at once and performs an initial
		/// load.
		/// </summary>
		private System.Threading.AutoResetEvent backgroundLoaderActive = new System.Threading.AutoResetEvent(true);
		private System.Threading.CancellationTokenSource backgroundLoaderCancellation = new System.Threading.CancellationTokenSource();
		private Seldevel.Licensing.LicenseStatusMode licenseStatusMode;
		private Func<bool> isJitterEnabled;
		private bool isHighlighted = false;
		private Action<MethodQueue> addHighlightedDelegate;
		private Seldevel.Controller.IHostEvents hostEvents;
		private ProjectResolver resolver;
		/// <summary>
		/// NaN never compares equal, so the first FreeServer call always computes a resolver
		/// instead of returning the cached one.
		/// </summary>
		private float prevMaxLatency = Single.NaN;
		/// <summary>
		/// Holds the graph height passed to the last FreeServer call.
		/// </summary>
		private double prevProtMaxLatency = Double.NaN;

        public MethodQueue()
		{
		}

		public ResourceQueue TickMarks
		{
			get
			{
				return tickMarks;
			}
			private set
			{
				this.tickMarks = value;
			}
		}

		public FunctionEditor InvokeOnMainThread
		{
			get
			{
				return invokeOntoMainThread;
			}
			set
			{
				invokeOntoMainThread = value;
			}
		}

		/// <summary>
		/// Arguments = exception that occurred.
		/// </summary>
		public event DatabaseService JoinDisk
		{
			// Lock-free subscribe: read the field, build the combined delegate, and swap it in
			// only if the field still holds the value read; if another thread changed it in
			// between, retry. Every event in this class uses this pattern.
			add
			{
				DatabaseService prev, curr;
				do
				{
					prev = this.dispatcherException;
					var wrapped = (DatabaseService)Delegate.Combine(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.dispatcherException, wrapped, prev);
				}
				while (prev != curr);
			}
			remove
			{
				DatabaseService prev, curr;
				do
				{
					prev = this.dispatcherException;
					var wrapped = (DatabaseService)Delegate.Remove(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.dispatcherException, wrapped, prev);
				}
				while (prev != curr);
			}
		}

		/// <summary>
		/// Raised only from ExecutePrepare, with true before a load and false after the merge.
		/// </summary>
		public event Builder RemoveAspect
		{
			add
			{
				Builder prev, curr;
				do
				{
					prev = this.removeAspect;
					curr = (Builder)Delegate.Combine(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.removeAspect, curr, prev));
			}
			remove
			{
				Builder prev, curr;
				do
				{
					prev = this.removeAspect;
					curr = (Builder)Delegate.Remove(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.removeAspect, curr, prev));
			}
		}

		public event Action Allocate
		{
			add
			{
				Action prev, curr;
				do
				{
					prev = this.allocate;
					var wrapped = (Action)Delegate.Combine(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.allocate, wrapped, prev);
				}
				while (prev != curr);
			}
			remove
			{
				Action prev, curr;
				do
				{
					prev = this.allocate;
					var wrapped = (Action)Delegate.Remove(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.allocate, wrapped, prev);
				}
				while (prev != curr);
			}
		}

		/// <summary>
		/// Raised with the host ID after each merge while the collector is not closed.
		/// </summary>
		public event ActivatorStream OrderStub
		{
			add
			{
				ActivatorStream prev, curr;
				do
				{
					prev = this.addUserDelegate;
					curr = (ActivatorStream)Delegate.Combine(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addUserDelegate, curr, prev));
			}
			remove
			{
				ActivatorStream prev, curr;
				do
				{
					prev = this.addUserDelegate;
					curr = (ActivatorStream)Delegate.Remove(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addUserDelegate, curr, prev));
			}
		}

		/// <summary>
		/// Raised when ViewPeriod, ViewRightTime or PlotPointCount changes and by DeleteCommand;
		/// SaveSelection subscribes PrintOutline here, so each raise also wakes the loader.
		/// </summary>
		public event ConnectionSettings SelectDockingPane
		{
			add
			{
				ConnectionSettings prev, curr;
				do
				{
					prev = this.selectedItemDelegate;
					curr = (ConnectionSettings)Delegate.Combine(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.selectedItemDelegate, curr, prev));
			}
			remove
			{
				ConnectionSettings prev, curr;
				do
				{
					prev = this.selectedItemDelegate;
					curr = (ConnectionSettings)Delegate.Remove(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.selectedItemDelegate, curr, prev));
			}
		}

		/// <summary>
		/// Raised by IncreaseConfig, which MaxLatency's setter calls on every accepted change.
		/// </summary>
		public event ActivityHelper UpdateFunction
		{
			add
			{
				ActivityHelper prev, curr;
				do
				{
					prev = this.addUpdateDelegate;
					curr = (ActivityHelper)Delegate.Combine(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addUpdateDelegate, curr, prev));
			}
			remove
			{
				ActivityHelper prev, curr;
				do
				{
					prev = this.addUpdateDelegate;
					curr = (ActivityHelper)Delegate.Remove(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addUpdateDelegate, curr, prev));
			}
		}

		/// <summary>
		/// Raised with the new value whenever MostRecentTime changes.
		/// </summary>
		public event PartitionSite ViewBookmark
		{
			add
			{
				PartitionSite prev, curr;
				do
				{
					prev = this.addIntervalDelegate;
					curr = (PartitionSite)Delegate.Combine(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addIntervalDelegate, curr, prev));
			}
			remove
			{
				PartitionSite prev, curr;
				do
				{
					prev = this.addIntervalDelegate;
					curr = (PartitionSite)Delegate.Remove(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addIntervalDelegate, curr, prev));
			}
		}

		/// <summary>
		/// Raised when HopNumber changes, with the value cast to ushort.
		/// </summary>
		public event EventHandler<ushort> OpenStub
		{
			add
			{
				EventHandler<ushort> prev, curr;
				do
				{
					prev = this.addHopNumberDelegate;
					var wrapped = (EventHandler<ushort>)Delegate.Combine(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.addHopNumberDelegate, wrapped, prev);
				}
				while (prev != curr);
			}
			remove
			{
				EventHandler<ushort> prev, curr;
				do
				{
					prev = this.addHopNumberDelegate;
					var wrapped = (EventHandler<ushort>)Delegate.Remove(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.addHopNumberDelegate, wrapped, prev);
				}
				while (prev != curr);
			}
		}

		/// <summary>
		/// Raised only by ShowPciture.
		/// </summary>
		public event Action LoadSolution
		{
			add
			{
				Action prev, curr;
				do
				{
					prev = this.addSolutionDelegate;
					var wrapped = (Action)Delegate.Combine(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.addSolutionDelegate, wrapped, prev);
				}
				while (prev != curr);
			}
			remove
			{
				Action prev, curr;
				do
				{
					prev = this.addSolutionDelegate;
					var wrapped = (Action)Delegate.Remove(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.addSolutionDelegate, wrapped, prev);
				}
				while (prev != curr);
			}
		}

		/// <summary>
		/// Replacing the collector marks the cached comments stale so the next lookup fetches them
		/// again.
		/// </summary>
		public Seldevel.Controller.ICollector Collector
		{
			get
			{
				return collector;
			}
			set
			{
				collector = value;
				commentsInvalid = true;
			}
		}

		/// <summary>
		/// Raised when HopNumber changes and when OpenStore sees a new preferred host name.
		/// </summary>
		public event DockingPaneScope GenerateAction
		{
			add
			{
				DockingPaneScope prev, curr;
				do
				{
					prev = this.addSelectionDelegate;
					curr = (DockingPaneScope)Delegate.Combine(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addSelectionDelegate, curr, prev));
			}
			remove
			{
				DockingPaneScope prev, curr;
				do
				{
					prev = this.addSelectionDelegate;
					curr = (DockingPaneScope)Delegate.Remove(prev, value);
				}
				while (prev != System.Threading.Interlocked.CompareExchange(ref this.addSelectionDelegate, curr, prev));
			}
		}

		/// <summary>
		/// Raised only by DisableDockingPane.
		/// </summary>
		public event Action<MethodQueue> ReplaceControl
		{
			add
			{
				Action<MethodQueue> prev, curr;
				do
				{
					prev = this.addResetDelegate;
					var wrapped = (Action<MethodQueue>)Delegate.Combine(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.addResetDelegate, wrapped, prev);
				}
				while (prev != curr);
			}
			remove
			{
				Action<MethodQueue> prev, curr;
				do
				{
					prev = this.addResetDelegate;
					var wrapped = (Action<MethodQueue>)Delegate.Remove(prev, value);
					curr = System.Threading.Interlocked.CompareExchange(ref this.addResetDelegate, wrapped, prev);
				}
				while (prev != curr);
			}
		}

		public ConditionManager GraphTemporals
		{
			get
			{
				return graphTemporals;
			}
			private set
			{
				this.graphTemporals = value;
			}
		}

		public Seldevel.Model.IHost Host
		{
			get
			{
				return host;
			}
			private set
			{
				this.host = value;
			}
		}

		public string Key
		{
			get
			{
				return this.key;
			}
			private set
			{
				this.key = value;
			}
		}

		public Seldevel.Licensing.LicenseStatusMode EffectiveMode
		{
			get
			{
				return licenseStatusMode;
			}
			private set
			{
				licenseStatusMode = value;
			}
		}

		/// <summary>
		/// Requires Collector to be set; only the Running status counts as tracing.
		/// </summary>
		public bool IsTracing
		{
			get
			{
				return collector.GetStatus() == CollectorStatus.Running;
			}
		}

		/// <summary>
		/// Preferred name first, unless the host name equals Resources.BrowserTable; then
		/// Resources.Registration when there is no host or the helper accepts its address;
		/// otherwise the helper's text for the address.
		/// </summary>
		public string MostUsefulName
		{
			get
			{
				if (Host != null && Host.PreferredName != null)
				{
					if (Host.HostName != Resources.BrowserTable)
					{
						return this.Host.PreferredName;
					}
				}

				if (Host == null || Utils.OptionsSettingsConfigToken.JoinDisk(Host.IPAddress))
				{
					return Resources.Registration;
				}

				return Utils.OptionsSettingsConfigToken.UpdateFunction(Host.IPAddress);
			}
		}

		public int HopNumber
		{
			get
			{
				return this.hopNumber;
			}
			// Both events fire only on a real change; in an unchecked context the ushort cast
			// wraps, so 65536 arrives as 0.
			set
			{
				if (value != hopNumber)
				{
					this.hopNumber = value;
					if (this.addHopNumberDelegate != null)
					{
						this.addHopNumberDelegate(this, (ushort)this.HopNumber);
					}

					if (this.addSelectionDelegate != null)
					{
						this.addSelectionDelegate(this.HopNumber, this.Host);
					}
				}
			}
		}

		/// <summary>
		/// Optional function that lets you enable or disable jitter calculations.
		/// </summary>
		public Func<bool> IsJitterEnabled
		{
			get
			{
				return this.isJitterEnabled;
			}
			set
			{
				this.isJitterEnabled = value;
			}
		}

		/// <summary>
		/// Whether jitter)should be calculated.
		/// </summary>
		public bool JitterEnabled
		{
			get
			{
				// False when no function has been supplied.
				return isJitterEnabled?.Invoke() ?? false;
			}
		}

		/// <summary>
		/// lastHostName starts empty, so the first call raises GenerateAction for any other name,
		/// including null. Requires Host to be set.
		/// </summary>
		public void OpenStore()
		{
			if (Host.PreferredName != lastHostName)
			{
				lastHostName = Host.PreferredName;
				if (this.addSelectionDelegate != null)
				{
					this.addSelectionDelegate(this.HopNumber, this.Host);
				}
			}
		}

		public TimeSpan ViewPeriod
		{
			get
			{
				return viewPeriod;
			}
			// A change raises SelectDockingPane, which, through PrintOutline, also wakes the
			// background loader.
			set
			{
				if (viewPeriod != value)
				{
					viewPeriod = value;
					if (this.selectedItemDelegate != null)
					{
						this.selectedItemDelegate(this, this.ViewRightTime, this.ViewPeriod);
					}
				}
			}
		}

		public DateTime ViewRightTime
		{
			get
			{
				// Example: with the field left at its default, every read returns a fresh
				// DateTime.UtcNow, so the window keeps following the clock.
				return this.viewRightTime.Ticks > 0 ? viewRightTime : DateTime.UtcNow;
			}
			set
			{
				if (viewRightTime != value)
				{
					viewRightTime = value;
					if (this.selectedItemDelegate != null)
					{
						this.selectedItemDelegate(this, this.viewRightTime, this.viewPeriod);
					}
				}
			}
		}

		public string GraphTimeLabel
		{
			get
			{
				// MinValue or MaxValue at either end counts as "no fixed range".
				if (this.GraphTemporals.TimeGraphLeftTime == DateTime.MinValue || this.GraphTemporals.TimeGraphLeftTime == DateTime.MaxValue || this.GraphTemporals.TimeGraphRightTime == DateTime.MinValue || this.GraphTemporals.TimeGraphRightTime == DateTime.MaxValue)
				{
					//never ran a fixed-time query. Show relative.
					return Seldevel.Utils.TimeSpanParser.ToDisplayString(this.ViewPeriod);
				}
				else
				{
					//last query was fixed. show range.
					var left = this.GraphTemporals.TimeGraphLeftTime.ToLocalTime();
					var right = this.GraphTemporals.TimeGraphRightTime.ToLocalTime();
					// Both ends are formatted with the same includeTime flag so the two labels
					// match.
					var includeTime = TreeNodeConverter.JoinDisk(right - left, TimeSpan.FromHours(1));
					var day = (string)(ResourceQueue.OrderStub(left, FileStream.JoinDisk(DateTime.Now - left, TimeSpan.FromDays(1)), includeTime));
					var adjToDay = (string)(ResourceQueue.OrderStub(right, FileStream.JoinDisk(DateTime.Now - right, TimeSpan.FromDays(1)), includeTime));
					return String.Format(Resources.ThinTabLabel, Seldevel.Utils.TimeSpanParser.ToDisplayString(this.ViewPeriod), day, adjToDay);
				}
			}
		}

		/// <summary>
		/// Clamps a requested right edge so the window stays within the data. Example: period 10
		/// min gives a 2 min buffer; with oldest 12:00 the left limit is 11:58, so right 12:05
		/// (left 11:55) becomes 12:08. The clamp to MostRecentTime runs last and wins when both
		/// apply; it is skipped while MostRecentTime is still MinValue.
		/// </summary>
		public DateTime SaveSolution(DateTime rightTime)
		{
			var leftTime = rightTime.Subtract(viewPeriod);
			var largerBuffer = (long)(viewPeriod.Ticks * 0.2f);
			var oldestPossibleBefore = oldestPossibleTime.AddTicks(-largerBuffer);
			if (leftTime < oldestPossibleBefore)
			{
				rightTime = oldestPossibleBefore.Add(viewPeriod);
			}

			if (rightTime > this.MostRecentTime)
			{
				//dont tell it to scroll past the end of data
				if (this.MostRecentTime != DateTime.MinValue)
				{
					rightTime = this.MostRecentTime;
				}
			}

			return rightTime;
		}

		/// <summary>
		/// Leaves custom mode, turns live scrolling on and snaps the right edge to the newest data.
		/// </summary>
		public void UpdateOptions()
		{
			if (this.GraphTemporals.InteractionMode == ConditionManager.PackageConverter.Custom)
			{
				this.GraphTemporals.InteractionMode = ConditionManager.PackageConverter.MostRecent;
			}

			this.GraphTemporals.IsLiveScrolling = true;
			this.ClearMenuItem();
		}

		public void ClearMenuItem()
		{
			// Raises SelectDockingPane only if the right edge actually moves.
			this.ViewRightTime = this.MostRecentTime;
		}

		/// <summary>
		/// Raises SelectDockingPane even when nothing changed, forcing listeners and the loader to
		/// run again.
		/// </summary>
		public void DeleteCommand()
		{
			if (this.selectedItemDelegate != null)
			{
				this.selectedItemDelegate(this, this.viewRightTime, this.viewPeriod);
			}
		}

		public DateTime ViewLeftTime
		{
			get
			{
				if (ViewRightTime == DateTime.MinValue)
				{
					return DateTime.MinValue;
				}
				// Left edge is always derived as right minus period, never stored.
				return ViewRightTime.Subtract(viewPeriod);
			}
		}

		public DateTime OldestPossibleTime
		{
			get
			{
				return oldestPossibleTime;
			}
			set
			{
				oldestPossibleTime = value;
			}
		}

		public DateTime MostRecentTime
		{
			get
			{
				return mostRecentTime;
			}
			set
			{
				// A change raises ViewBookmark with the new value.
				if (mostRecentTime != value)
				{
					mostRecentTime = value;
					if (this.addIntervalDelegate != null)
					{
						this.addIntervalDelegate(value);
					}
				}
			}
		}

		public int PlotPointCount
		{
			get
			{
				return plotPointCount;
			}
			set
			{
				// Zero and negative values are ignored, so once positive the count stays positive.
				if (value > 0)
				{
					if (plotPointCount != value)
					{
						plotPointCount = value;
						if (this.selectedItemDelegate != null)
						{
							this.selectedItemDelegate(this, this.ViewRightTime, this.ViewPeriod);
						}
					}
				}
			}
		}

		/// <summary>
		/// Convert a DateTime to an x-axis value.
		/// </summary>
		/// <returns>An X-axis value.</returns>
		public double JoinToolbox(DateTime time)
		{
			// Maps a time linearly onto 0..PlotPointCount. Example: window 12:00 to 12:10 with 300
			// points puts 12:05 at 0.5 × 300 = 150. A zero-width window returns 0 instead of a NaN
			// or infinite result.
			if (this.ViewRightTime == this.ViewLeftTime)
			{
				return 0;
			}

			return time.Subtract(ViewLeftTime).TotalSeconds / ViewRightTime.Subtract(ViewLeftTime).TotalSeconds * PlotPointCount;
		}

		public long TicksPerPoint
		{
			get
			{
				// Integer division truncates. Example: 10 min is 6,000,000,000 ticks, and over 300
				// points that gives 20,000,000 ticks (2 s) per point.
				return viewPeriod.Ticks / PlotPointCount;
			}
		}

		/// <summary>
		/// Returns the RTT that will be the max height of the graph.
		/// </summary>
		public float CleanXmlFile()
		{
			// Falls back to MaxLatency when no override function is set.
			return prepareBitmap?.Invoke(this) ?? MaxLatency;
		}
		
		public void IncreaseConfig()
		{
			if (this.addUpdateDelegate != null)
			{
				this.addUpdateDelegate(this.maxLatency);
			}
		}

		public float MaxLatency
		{
			get
			{
				return this.maxLatency;
			}
			set
			{
				// Zero is rejected, so a view with no latency keeps the previous scale instead of
				// collapsing it.
				if (this.maxLatency != value)
				{
					if (value != 0)
					{
						this.maxLatency = value;
						IncreaseConfig();
					}
				}
			}
		}

		/// <summary>
		/// Raises ReplaceVector only on a real change.
		/// </summary>
		public bool IsHighlighted { get => isHighlighted; set { if(isHighlighted!=value) { isHighlighted = value; addHighlightedDelegate?.Invoke(this);
					} } }
		public static string AllocateImage(string collectorId, int hostId)
		{
			// Builds the key from the collector ID, a separator resource and the host ID.
			return string.Concat(collectorId, Resources.FutureTabLabel, hostId);
		}

		public event Action<MethodQueue> ReplaceVector
		{
			// Same lock-free pattern, but the value returned by CompareExchange becomes the next
			// comparand instead of the field being read again.
			add
			{
				Action<MethodQueue> comparand, value2;
				comparand = addHighlightedDelegate;
				do
				{
					value2 = comparand;
					Action<MethodQueue> value3 = (Action<MethodQueue>)Delegate.Combine(value2, value);
					comparand = System.Threading.Interlocked.CompareExchange(ref this.addHighlightedDelegate, value3, value2);
				}
				while (value2 != comparand);
			}
			remove
			{
				Action<MethodQueue> comparand, value2;
				comparand = addHighlightedDelegate;
				do
				{
					value2 = comparand;
					Action<MethodQueue> value3 = (Action<MethodQueue>)Delegate.Remove(value2, value);
					comparand = System.Threading.Interlocked.CompareExchange(ref this.addHighlightedDelegate, value3, value2);
				}
				while (value2 != comparand);
			}
		}

		private void InsertEmulator(Seldevel.Model.IHostNameResolutionArgs args)
		{
			// Reacts only while the collector still knows the host.
			if (Collector.GetHost(args.HostID) != null)
			{
				OpenStore();
			}
		}

		/// <summary>
		/// Order matters: Collector must be set before GetHostEvents, and GraphTemporals before its
		/// times are read. The view fields are written directly, so no change events fire during
		/// setup. Oldest and newest fall back to ViewRightTime when the temporals hold zero ticks,
		/// and PrintOutline is hooked last. Dispose undoes the three subscriptions.
		/// </summary>
		public void SaveSelection(Seldevel.Controller.ICollector newCollector, Seldevel.Model.IHost newHost, ImageScope tickMarkScope, ConditionManager temporals, Seldevel.Licensing.LicenseStatusMode mode)
		{
			Collector = newCollector;
			hostEvents = Collector.GetHostEvents(newHost.HostID);
			hostEvents.HostNameChanged += InsertEmulator;
			Collector.CommentsChanged += DisconnectComponent;
			EffectiveMode = mode;
			TickMarks = new ResourceQueue(this, tickMarkScope);
			GraphTemporals = temporals;
			viewRightTime = GraphTemporals.TimeGraphRightTime;
			viewPeriod = GraphTemporals.TimeGraphPeriod;
			Key = AllocateImage(newCollector.CollectorID, newHost.HostID);
			Host = newHost;
			maxLatency = -1;
			oldestPossibleTime = GraphTemporals.OldestTrace.Ticks > 0 ? GraphTemporals.OldestTrace : ViewRightTime;
			this.mostRecentTime = GraphTemporals.MostRecentTrace.Ticks > 0 ? GraphTemporals.MostRecentTrace : ViewRightTime;
			SelectDockingPane += PrintOutline;
		}

		private void PrintOutline(MethodQueue sender, DateTime rightTime, TimeSpan period)
		{
			InsertBuilder();
		}

		public void CleanStub()
		{
			if (!this.backgroundLoadActive)
			{
				backgroundLoadActive = true;
				// LongRunning is used because the loop spends its life blocked in WaitOne.
				System.Threading.Tasks.Task.Factory.StartNew(BatchBuildRegistry, System.Threading.Tasks.TaskCreationOptions.LongRunning);
			}
		}

		private void DisconnectComponent(Seldevel.Controller.ICommentChangeArgs args)
		{
			// Marks comments stale, then forces a redraw through SelectDockingPane.
			this.commentsInvalid = true;
			this.DeleteCommand();
		}

		public void DisableDockingPane()
		{
			if (this.addResetDelegate != null)
			{
				this.addResetDelegate(this);
			}
		}

		public void ShowPciture()
		{
			if (this.addSolutionDelegate != null)
			{
				this.addSolutionDelegate();
			}
		}

		public void InsertBuilder()
		{
			//signal background loader
			var result = backgroundLoaderActive.Set();
		}

		private Tuple<ActionResolver, WindowSettings> HideOptions()
		{
			// The snapshot and the query are built under the store lock so both see the same
			// contained range.
			var queue = this.dictionary.propStoreLength;
			lock (queue)
			{
				var window = new WindowSettings()
				{
					OldestContained = dictionary.OldestContained,
					NewestContained = dictionary.NewestContained,
					ViewLeftTicks = ViewLeftTime.Ticks,
					ViewRightTicks = ViewRightTime.Ticks,
					TicksPerPoint = TicksPerPoint,
					OldestPossibleTicks = OldestPossibleTime.Ticks,
					MostRecentTicks = this.MostRecentTime.Ticks,
					PlotPointCount = this.PlotPointCount,
					ViewPeriod = this.ViewPeriod,
					JitterEnabled = this.JitterEnabled,
				};
				return Tuple.Create(this.dictionary.RemoveAspect(ViewPeriod, this.PlotPointCount, this.JitterEnabled, this.ViewLeftTime, ViewRightTime, OldestPossibleTime, MostRecentTime, TicksPerPoint), window);
			}
		}

		private Tuple<ActionResolver, WindowSettings> UnregisterNetwork()
		{
			// Bounded to 6 seconds; DeployBitmap treats a TimeoutException from this call as
			// another query holding the store.
			return this.CleanAssistant<Tuple<ActionResolver, WindowSettings>>(HideOptions, TimeSpan.FromSeconds(6));
		}

		/// <summary>
		/// Loads buckets for the current window. With mustComplete false (the loader) a busy store
		/// means give up. With true the call waits for the lock, clears the store, rebuilds the
		/// snapshot and loads whatever the settings.
		/// </summary>
		public void DeployBitmap(bool mustComplete)
		{
			if (this.PlotPointCount <= 0)
			{
				return;
			}

			Tuple<ActionResolver, WindowSettings> results = null;
			try
			{
				results = UnregisterNetwork();
			}
			catch (System.TimeoutException)
			{
				if (!mustComplete)
				{
					return;
				}
			}

			if (results != null)
			{
				var x = results.Item1;
				var settings = results.Item2;
				// Skips when the query's own check is true, when the range is empty or inverted,
				// or when the window matches the last load.
				if (x.RemoveAspect() || x.Start >= x.End || !this.currentSettings.DiffersFrom(settings))
				{
					return; //either no change, or situation is not valid to search for latencies.
				}
				ExecutePrepare(x, settings);
				// ExecutePrepare writes the merged contained range into settings, so the stored
				// copy matches the store for the next DiffersFrom check.
				this.currentSettings = settings;
				return;
			}
			//another task is trying to do this query at the same time.
			//try to wait for that query and see if it meets our needs..
			if (results == null && mustComplete)
			{
				//finish up the background loader's query, then do ours.
				var queue = this.dictionary.propStoreLength;
				// Monitor locks are re-entrant, so the lock taken inside HideOptions succeeds on
				// this thread.
				lock (queue)
				{
					this.dictionary.JoinDisk();
					results = HideOptions();
				} 	//let background loader data proceed if it likes.

				ExecutePrepare(results.Item1, results.Item2);
				this.currentSettings = results.Item2;
			}
		}

		private void BatchBuildRegistry()
		{
			Utils.MenuInfoConfigToken.JoinDisk(Resources.UpdateMarkUI);
			//wait for updates
			try
			{
				while (true)
				{
					// Blocks until InsertBuilder or Dispose sets the event; Dispose cancels before
					// setting, so the check below sees the cancellation.
					var changed = backgroundLoaderActive.WaitOne();//wait for request
					if (backgroundLoaderCancellation.IsCancellationRequested || this.Collector.GetStatus() == CollectorStatus.Closed)
					{
						break;
					}

					// Passes false so a busy store skips this pass instead of blocking the loader.
					this.DeployBitmap(false);
				}
			}
			catch (Remoting.RemotingAccessException)
			{
			}
			catch (OperationCanceledException)
			{
				//bye bye
			}
			catch (Exception x)
			{
				// Any other exception ends the loop; it is lost when nobody subscribes to
				// JoinDisk.
				if (this.dispatcherException != null)
				{
					dispatcherException(x);
				}
			}
		}

		private void ExecutePrepare(ActionResolver x, WindowSettings settings)
		{
			var handler = removeAspect;
			if (handler != null)
			{
				handler(true);
			}
			//pad the end of the loaded region a bit hoping we won't need to load again...
			var start = new DateTime(x.Start);
			var end = new DateTime(x.End);
			// Keeps buckets up to five view periods beyond each edge. Example: view 12:00 to 12:10
			// keeps 11:10 to 13:00.
			var padding = settings.ViewPeriod.Ticks * 5;
			var firstDay = settings.ViewLeftTicks - padding;
			var fastestIPv4 = settings.ViewRightTicks + padding;
			if (Collector.GetStatus() == CollectorStatus.Closed)
			{
				return;
			}

			//has view port moved outside of loaded rgn?  then load more than needed
			var forceRefresh = false;
			// When the query range reaches past those bounds, a tighter range is loaded instead.
			// Continuing the example: margin = 600 s / 3 = 200 s, already a multiple of a 2 s
			// point, so the load covers 11:56:40 to 12:13:20.
			if (start.Ticks < firstDay || end.Ticks > fastestIPv4)
			{
				forceRefresh = true;
				var marginhalf = (settings.ViewRightTicks - settings.ViewLeftTicks) / 3;
				// Trimming the margin to whole points keeps the new range on the point grid.
				marginhalf = marginhalf - (marginhalf % settings.TicksPerPoint);
				start = new DateTime(settings.ViewLeftTicks - marginhalf);
				end = new DateTime(settings.ViewRightTicks + marginhalf);
				//remove any data in the window
				settings.NewestContained = long.MinValue;
				settings.OldestContained = long.MinValue;
			}

			var dataPoints = Collector.GetDataPointBuckets(this.Host.HostID, start, end, settings.TicksPerPoint, settings.JitterEnabled);

			var queue = this.dictionary.propStoreLength;
			//merge into dictionary
			lock (queue)
			{
				// The store is kept only when it was built with the same plot count, period and
				// jitter flag and no forced refresh applies; otherwise it is cleared.
				if (forceRefresh || (this.dictionary.PlotPointCount != settings.PlotPointCount) || dictionary.ViewPeriod.Ticks != settings.ViewPeriod.Ticks || this.dictionary.JitterEnabled != settings.JitterEnabled)
				{
					//playing field changed - dump the cache
					this.dictionary.JoinDisk();
				}
				else
				{
					//delete any points off the left end that have disappeared.
					int numRemoved = 0;
					int numRemovedRight = 0;
					// The left trim below stops at the key rangeHead picks, so that entry at or
					// before the left bound survives.
					var rangeHead = LineProvider.Allocate(this.dictionary.propStoreLength.Where(kv => kv.Key <= firstDay), kv => kv.Key);

					while (dictionary.propStoreLength.Count > 0 && dictionary.propStoreLength.Keys[0] < firstDay)
					{
						if (dictionary.propStoreLength.Keys[0] == rangeHead.Key)
						{
							break;
						}
						dictionary.propStoreLength.RemoveAt(0);
						numRemoved++;
					}
					//delete any points off the right edge that disappeared
					while (dictionary.propStoreLength.Count > 0 && dictionary.propStoreLength.Keys[dictionary.propStoreLength.Count - 1] > fastestIPv4)
					{
						dictionary.propStoreLength.RemoveAt(dictionary.propStoreLength.Count - 1);
						numRemovedRight++;
					}
				}
				if (dataPoints != null)
				{
					foreach (var nextPoint in dataPoints.Points)
					{
						// Bucket keys count back from end: unit 0 sits at end and each unit steps
						// one point left. Example: end 12:13:20, 2 s per point, unit 5 gives
						// 12:13:10. The indexer overwrites any bucket already stored at that key.
						long num = settings.TicksPerPoint * nextPoint.UnitNumber;
						var key = end.Subtract(TimeSpan.FromTicks(num));
						dictionary.propStoreLength[key.Ticks] = nextPoint;
					}
				}

				// MinValue marks an empty store.
				settings.OldestContained = dictionary.propStoreLength.Count != 0 ? dictionary.propStoreLength.Keys[0] : long.MinValue;
				settings.NewestContained = dictionary.propStoreLength.Count != 0 ? dictionary.propStoreLength.Keys[this.dictionary.propStoreLength.Count - 1] : long.MinValue;
				// Records what the store was built with, for the comparison above on the next
				// merge.
				dictionary.JitterEnabled = settings.JitterEnabled;
				dictionary.PlotPointCount = settings.PlotPointCount;
				dictionary.ViewPeriod = settings.ViewPeriod;
            }
			// Nothing is announced once the collector has closed.
			if (Collector.GetStatus() != CollectorStatus.Closed)
			{
				var handler2 = this.removeAspect;
				if (handler2 != null)
				{
					handler2(false);
				}

				this.addUserDelegate?.Invoke(this.Host.HostID);
			}
		}

		public AspectOptions[] OpenPlugin()
		{
			float highestLatency = 0;
			// Read once so the array length stays fixed for this call.
			var PlotPointCount = this.PlotPointCount;
			lock (dictionary.propStoreLength)
			{
				if (this.ViewRightTime == DateTime.MinValue || dictionary.propStoreLength.Count == 0)
				{
					//nothing visible
					return new AspectOptions[0];
				}
				// Two slots beyond PlotPointCount.
				var arrayLen = PlotPointCount + 2;
				var ticksPerPoint = TicksPerPoint;
				if (plotPoints == null || plotPoints.Length != arrayLen)
				{
					plotPoints = new AspectOptions[arrayLen];
				}

				for (var s = 0; s < plotPoints.Length; s++)
				{
					if (plotPoints[s] == null)
					{
						plotPoints[s] = new AspectOptions();
					}
					else
					{
						plotPoints[s].JoinDisk();
					}
				}

				if (dictionary.propStoreLength.Keys.Count == 0)
				{
					return plotPoints;
				}
				//now, step through each of the points we want from right to left.

				var key = FormatNode(arrayLen - 1, ticksPerPoint);
				// A negative result is the complement of the insertion point; past the end, the
				// last bucket is used.
				var idx = ConditionList.RemoveAspect(dictionary.propStoreLength.Keys, key);
				if (idx < 0)
				{
					idx = ~idx;
					if (idx == dictionary.propStoreLength.Keys.Count)
					{
						idx--;
					}
				}

				key = dictionary.propStoreLength.Keys[idx];
				var dp = dictionary.propStoreLength.Values[idx];
				var poisitionOfCurrentMin = -1;

				// Walks slots from right to left. Slot x starts at FormatNode(x, ticksPerPoint),
				// and idx only moves left, so the store is scanned once.
				for (var x = arrayLen - 1; x >= 0; x--)
				{
					var curr = plotPoints[x];
					var slotStart = FormatNode(x, ticksPerPoint);
					// Settles on the leftmost bucket whose key is at or after the slot start.
					while (idx > 0 && dictionary.propStoreLength.Keys[idx - 1] >= slotStart)
					{
						idx--;
						dp = dictionary.propStoreLength.Values[idx];
						key = dictionary.propStoreLength.Keys[idx];
					}

					if (key >= slotStart)
					{
						// A start-trace bucket copied whole is remembered; when a slot further
						// left uses a different bucket, the slot just right of it is marked
						// non-participating.
						if (poisitionOfCurrentMin > -1 && poisitionOfCurrentMin != idx && x < arrayLen - 1)
						{
							plotPoints[x + 1].HasNotParticipating = true;
							poisitionOfCurrentMin = -1;
						}

						//find out in what portion of the interval we got our max..
						if (slotStart < key - dp.Period)
						{
							//we are into the pre-date of the data bucket
							//done - stop
							if (idx == 0)
							{
								// No older bucket exists; the remaining left slots keep their
								// reset values.
								break;
							}
							if (dp.IsStartTrace)
							{
								//start time, mark as such.
								curr.HasNotParticipating = true;
							}
							else
							{
								curr.AverageLatency = dp.FirstLatency;
								curr.Jitter = dp.Jitter;
								curr.LatencyCount = 1;
								// Counts the single sample as one lost packet when the helper
								// returns true for it.
								curr.LostPacketCount = (short)(MenuFactory.RemoveAspect(dp.FirstLatency) ? 1 : 0);
								curr.HasNotParticipating = dp.FirstIsNotParticipating;
							}
							poisitionOfCurrentMin = -1;
						}
						else
						{
							//(key - TicksTimeSpan) <= slotStart
							curr.AverageLatency = dp.AverageLatency;
							curr.Jitter = dp.Jitter;
							curr.LatencyCount = dp.LatencyCount;
							curr.LostPacketCount = dp.LostPacketCount;
							curr.HasNotParticipating = dp.HasNotParticipating;
							poisitionOfCurrentMin = dp.IsStartTrace ? idx : -1;
						}
						// Min, max and jitter are copied in both cases.
						curr.LatencyMinimum = dp.LatencyMinimum;
						curr.LatencyMaximum = dp.LatencyMaximum;
						curr.Jitter = dp.Jitter;
						curr.BucketNumber = x;
						curr.IsSolution = true;
						if (curr.AverageLatency > highestLatency)
						{
							highestLatency = curr.AverageLatency;
						}
					}
				}
				//Now, overlap the data buckets so that we return a set of interlocking legs to the graph

				for (var x = 0; x < this.plotPoints.Length; x++)
				{
					// Each filled slot gets connector values: the lower neighbouring average below
					// its own. The x−1 neighbour is tried first, then x+1 replaces it if lower.
					// Example: own 30, x−1 20, x+1 10 gives 20, then 10.
					var res = plotPoints[x];
					if (res.IsSolution)
					{
						var resLeft = x + 1 < plotPoints.Length ? plotPoints[x + 1] : null;
						var resRight = x > 0 ? plotPoints[x - 1] : null;

						//Setup the connector line.  This is the line to whatever bucket is the "lower" of the two buckets.
						if (resRight != null)
						{
							if (res.AverageLatency > resRight.AverageLatency && resRight.AverageLatency >= 0)
							{
								res.AverageLatencyConnector = resRight.AverageLatency;
							}

							if (res.Jitter > resRight.Jitter)
							{
								if (resRight.Jitter >= 0)
								{
									res.JitterConnector = resRight.Jitter;
								}
							}
						}

						if (resLeft != null)
						{
							if (res.AverageLatency > resLeft.AverageLatency)
							{
								if (resLeft.AverageLatency >= 0)
								{
									if (Single.IsNaN(res.AverageLatencyConnector) || resLeft.AverageLatency < res.AverageLatencyConnector)
									{
										res.AverageLatencyConnector = resLeft.AverageLatency;
									}
								}
							}

							if (res.Jitter > resLeft.Jitter)
							{
								if (resLeft.Jitter >= 0)
								{
									// Jitter connectors take the x+1 neighbour only when that slot
									// has data.
									if (!Single.IsNaN(res.JitterConnector))
									{
										if (resLeft.Jitter < res.JitterConnector)
										{
											if (resLeft.HasData)
											{
												res.JitterConnector = resLeft.Jitter;
											}
										}
									}
									else
									{
										if (resLeft.HasData)
										{
											res.JitterConnector = resLeft.Jitter;
										}
									}
								}
							}
						}
					}
				}

				//round the highest visible latency up to a tidy value
				if (highestLatency < 0.2)
				{
					// Example: 0.137 becomes 0.14.
					highestLatency = (float)Math.Ceiling(highestLatency * 100f) / 100f;
				}
				else if (highestLatency < 4f)
				{
					// Example: 2.31 becomes 2.4.
					highestLatency = (float)Math.Ceiling(highestLatency * 10f) / 10f;
				}
				else if (highestLatency < 10f)
				{
					// Example: 7.2 becomes 8.
					highestLatency = (float)Math.Ceiling(highestLatency);
				}
				else
				{
					// Example: 43 becomes 50 + 10 = 60, leaving headroom above the highest bucket.
					highestLatency = (float)Math.Ceiling(highestLatency / 10f) * 10f + 10f;
				}

				// The scale grows at once but shrinks only when more than 15% too high. Example:
				// max 60 with new top 50 gives 10/60 ≈ 0.17, so it shrinks to 50; with new top 55
				// (≈ 0.08) it stays 60.
				if (highestLatency > MaxLatency)
				{
					MaxLatency = highestLatency;
				}
				else if ((MaxLatency - highestLatency) / MaxLatency > 0.15)
				{
					MaxLatency = highestLatency;
				}
			}

			return plotPoints;
		}

		public ProjectResolver FreeServer(Seldevel.Settings.DisplaySettings displaySettings, double graphHeight)
		{
			var maxRtt = this.CleanXmlFile();
			// Returns the cached resolver when neither height nor top latency changed.
			if (prevProtMaxLatency == graphHeight && prevMaxLatency == maxRtt)
			{
				return resolver;
			}

			prevMaxLatency = maxRtt;
			prevProtMaxLatency = graphHeight;

			//how many graduations will be needed on RTT axis?
			List<float> graduations = new List<float>();

			//how many latency graduations are "good" for the current graph size?
			var numHoriz = graphHeight / 30.0;
			// Roughly one gridline per 30 pixels, at most ten.
			if (numHoriz > 10)
			{
				numHoriz = 10;
			}
			//what is current MaxRTT / numHoriz?  This gives us ideal increment between gridlines.
			double idealIncrement = maxRtt / numHoriz;

			//reduce idealIncrement to be of form mN * 10^bb
			int bb = (int)Math.Round(Math.Log10(idealIncrement));

			//scale so that mN is within [10, 100.)
			var mN = (int)Math.Round(idealIncrement / Math.Pow(10.0, bb - 1));
			// Rounding log10 leaves mN between about 3 and 32; one multiply by ten lifts small
			// values so mN lands between 10 and 100.
			if (mN < 10)
			{
				mN *= 10;
				bb--;
			}
			//round mN up to 10, 20, 25, 50, 75 or 100
			if (mN <= 10)
			{
				mN = 10;
			}
			else if (mN <= 20)
			{
				mN = 20;
			}
			else if (mN <= 25)
			{
				mN = 25;
			}
			else if (mN <= 50)
			{
				mN = 50;
			}
			else if (mN <= 75)
			{
				mN = 75;
			}
			else
			{
				mN = 100;
			}
			//refactor into mN * 10^bb
			idealIncrement = Math.Round(mN / 10.0f, 2) * Math.Pow(10, bb);

			//settle finally on how many gridlines needed.
			numHoriz = Math.Round(maxRtt / idealIncrement);
			//now recalc which RTT's that will correspond to, so the numbers look "round"
			var realIncrement = graphHeight / (maxRtt / idealIncrement);

			//make the heights into types for prompt table lookup and adding to the graphic
			for (var i = 1; i <= numHoriz; i++)
			{
				var val = (float)(graphHeight - (i * realIncrement));
				// Heights count down from the bottom; lines within 10 pixels of the top are
				// dropped, so the eighth line (at 0) is left out.
				if (val > 10)
				{
					graduations.Add(val);
				}
			}
			this.resolver = new ProjectResolver() { LatencyHeights = graduations, LatencyIncrement = (float)idealIncrement };
			//finally, create the format string to show the latency labels
			if (bb < 0)
			{
				// Starts with as many fractional digits as the exponent requires and adds more
				// until the increment is a whole number at that scale, capped at 10.
				int maxDigits = -bb;
				//how many fractional digits are needed?
				while (Math.Round(idealIncrement * Math.Pow(10, maxDigits)) != idealIncrement * Math.Pow(10, maxDigits) && maxDigits < 10)
				{
					maxDigits++;
				}
				this.resolver.FormatString = String.Concat(Resources.FlakyThread, maxDigits, Resources.Gross);
			}
			return this.resolver;
		}
		

		public int GenerateBuilder(long ticks, long leftTicks, long ticksPerPoint)
		{
			// Ceiling division. Example: offset 5 with 2 ticks per point gives 3.
			return (int)((ticks - leftTicks + ticksPerPoint - 1) / ticksPerPoint);
		}
		

        public int QuoteAssistant(long ticks, long leftTicks, long ticksPerPoint)
        {
			// Floor division for offsets at or after the left edge. Example: 5 and 2 gives 2.
			// Truncation toward zero maps earlier times within one point to 0.
			return (int)((ticks - leftTicks) / ticksPerPoint);
		}

        public int QuoteAssistant(long ticks)
        {
            return QuoteAssistant(ticks, ViewLeftTime.Ticks, TicksPerPoint);
        }

        public int QuoteAssistant(DateTime time)
        {
            return QuoteAssistant(time.Ticks);
        }

        public DateTime RebuildBuilder(int x)
        {
            // Inverse of QuoteAssistant: the start time of slot x.
            return this.ViewLeftTime.Add(TimeSpan.FromTicks(x * TicksPerPoint));
        }
		/// <summary>
		/// Get time from x-coord on graph (FAILS if no data loaded - test using y-coord first!)
		/// </summary>
		public long FormatNode(int x)
        {
            // The start tick of slot x, counted from the left edge.
            return ViewLeftTime.Ticks + x * TicksPerPoint;
        }

        public long FormatNode(int x, long ticksPerPoint)
        {
            // The left edge and the given step go to the helper; the offset added uses the
            // TicksPerPoint property.
            return Utils.PluginListConfigToken.RemoveAspect(this.ViewLeftTime, ticksPerPoint).Ticks + x * this.TicksPerPoint;
        }

        public void EditToolbar(DateTime focusTime)
        {
            //change focus to analysis
            this.GraphTemporals.InteractionMode = ConditionManager.PackageConverter.Custom;
            this.GraphTemporals.FocusRightTime = focusTime;
        }

        public bool EnableServer(DateTime cutoff)
        {
            var any = false;
            lock (dictionary.propStoreLength)
            {
                // Removes buckets at or after the cutoff from the newest end and reports whether
                // any went.
                while (dictionary.propStoreLength.Count > 0 && dictionary.propStoreLength.Keys[dictionary.propStoreLength.Count - 1] >= cutoff.Ticks)
                {
                    dictionary.propStoreLength.RemoveAt(dictionary.propStoreLength.Count - 1);
                    any = true;
                }
            }
            return any;
        }

        public Seldevel.Model.IComment CheckNetwork(DateTime time, double minutes, bool refresh = true)
        {
            return this.CheckNetwork(time, TimeSpan.FromMinutes(minutes), refresh);
        }

        public Seldevel.Model.IComment CheckNetwork(DateTime time, TimeSpan tolerance, bool refresh = true)
        {
            Seldevel.Model.IComment res = null;
            // With refresh false the cached list is used even when stale.
            if (this.commentsInvalid && refresh)
            {
                this.comments = this.Collector.GetComments();
                this.commentsInvalid = false;
            }
            foreach (var curr in this.comments)
            {
                // Returns the first comment in list order that is strictly inside the tolerance,
                // not necessarily the nearest one.
                var diff = time.Subtract(curr.Date).Duration();
                if (diff < tolerance)
                {
                    res = curr;
                    break;
                }
            }
            return res;
        }

        public List<Seldevel.Model.IComment> ExtractAssembly(bool refresh = true)
        {
            if (this.commentsInvalid && refresh)
            {
                this.comments = this.Collector.GetComments();
                this.commentsInvalid = false;
            }
            // Keeps comments inside the current window, as tested by TestToolbar.
            return this.comments.Where(TestToolbar).ToList();
        }

        public string ExitResource(DateTime time, int bucketNumber)
        {
            // Accepts 0..PlotPointCount inclusive.
            if (bucketNumber < 0 || bucketNumber > this.PlotPointCount)
            {
                return null;
            }

            var res = Resources.PlaceMark;
            var ss = new StringBuilder(string.Concat(Resources.ProtGraph, time.ToLocalTime(), ""));

            // Rebuilds every slot, which can also change MaxLatency.
            var plotPoints = this.OpenPlugin();

            AspectOptions dp = null;
            foreach (var test in plotPoints)
            {
                // Only slots filled by OpenPlugin get a BucketNumber assigned.
                if (test.BucketNumber == bucketNumber)
                {
                    dp = test;
                    break;
                }
            }

            if (dp == null || !dp.HasData)
            {
                return null;
            }

            // One sample shows a single value (only when positive), several show count, average,
            // min and max, and none shows a fixed resource line.
            if (dp.LatencyCount == 1)
            {
                if (dp.AverageLatency > 0)
                {
                    ss.Append(Environment.NewLine + Resources.DiscussionPortAddress + Math.Round(dp.AverageLatency, 2) + Resources.Correct);
                }
            }
            else if (dp.LatencyCount > 1)
            {
                ss.Append(Environment.NewLine + Resources.BookmarkLabel + dp.LatencyCount + Environment.NewLine + Resources.Parse + Math.Round(dp.AverageLatency, 2) + Resources.Correct + res + Resources.DirsParentsInImport + Math.Round(dp.LatencyMinimum, 2) + Resources.Correct + res + Resources.StudioElement + Math.Round(dp.LatencyMaximum, 2)+ Resources.Correct);
            }
            else
            {
                ss.Append(System.Environment.NewLine + Resources.Proj);
            }

            if (dp.LostPacketCount > 0)
            {
                ss.Append(Environment.NewLine + Resources.Export + Math.Round(dp.LostPacketPc, 2) + Resources.Dialog);
            }

            return ss.ToString();
        }

        public void SplitAspect()
        {
            if (this.allocate == null) 
                return;
            
            this.allocate();
        }

        public void Dispose()
        {
            // Assumes SaveSelection ran, since hostEvents is set there.
            this.hostEvents.HostNameChanged -= InsertEmulator;
            Collector.CommentsChanged -= DisconnectComponent;
            this.SelectDockingPane -= this.PrintOutline;
            // Cancel comes before Set so the woken loader sees cancellation and leaves.
            backgroundLoaderCancellation.Cancel();
            backgroundLoaderActive.Set();
        }

        private bool TestToolbar(Seldevel.Model.IComment comment)
        {
            // Half-open window: left edge included, right edge excluded.
            if (comment.Date < ViewRightTime)
            {
                return comment.Date >= ViewLeftTime;
            }
            return false;
        }

        public delegate void ActivatorStream(int hostID);
        public delegate void ActivityHelper(float maxLatency);
        /// <summary>
        /// Its result replaces MaxLatency as the graph top in CleanXmlFile.
        /// </summary>
        public delegate float BitmapManager(MethodQueue tgViewModel);
        public delegate void Builder(bool isLoading);
        public delegate void ConnectionSettings(MethodQueue sender, DateTime ViewRightTime, TimeSpan ViewPeriod);
        public delegate void DockingPaneScope(int hopNumber, Seldevel.Model.IHost host);
        public delegate void PartitionSite(DateTime mostRecentTime);
        /// <summary>
        /// Snapshot of the window taken under the store lock; ExecutePrepare updates its contained
        /// range after merging.
        /// </summary>
        public class WindowSettings
        {
            public long OldestContained { get; set; }
            public long NewestContained { get; set; }
            public long ViewLeftTicks { get; set; }
            public long ViewRightTicks { get; set; }
            public long TicksPerPoint { get; set; }
            public long OldestPossibleTicks { get; set; }
            public long MostRecentTicks { get; set; }
            public int PlotPointCount { get; set; }
            public TimeSpan ViewPeriod { get; set; }
            public bool JitterEnabled { get; set; }


            public bool DiffersFrom(WindowSettings other)
            {
                // ViewPeriod is not part of this comparison.
                return this.OldestContained != other.OldestContained
                    || this.NewestContained != other.NewestContained
                    || this.ViewLeftTicks != other.ViewLeftTicks
                    || this.ViewRightTicks != other.ViewRightTicks
                    || this.TicksPerPoint != other.TicksPerPoint
                    || this.OldestPossibleTicks != other.OldestPossibleTicks
                    || this.MostRecentTicks != other.MostRecentTicks
                    || this.PlotPointCount != other.PlotPointCount
                    || this.JitterEnabled != other.JitterEnabled;
            }
        }
        /// <summary>
        /// Built by FreeServer; the format string keeps its default unless the increment needs
        /// fractional digits.
        /// </summary>
        public class ProjectResolver
        {
            public ProjectResolver()
            {
                FormatString = Resources.PrimaryViewTitleFormat;
            }

            public List<float> LatencyHeights { get; set; }

            public float LatencyIncrement { get; set; }

            public string FormatString { get; set; }
        }
    }
}
