using Seldevel.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using Remoting;
using Seldevel.Common;
using Seldevel.Model;
using System.Collections.Concurrent;
namespace Seldevel.Controller
{
	[ConstructClass(ConstructType.PerClient)]
	public class CollectorProxy : Remotable, ICollector, IRemoteCollector
	{
		/// <summary>
		/// Each handler is also recorded in StatusChangedHandlers. TryAdd keeps an existing entry,
		/// so adding the same delegate twice stores it once, but SubscribeEvent still runs both
		/// times.
		/// </summary>
		public event CoreLib.FormInfo StatusChanged
		{
			add
			{
				StatusChangedHandlers.TryAdd(value, this);
				SubscribeEvent(value, nameof(StatusChanged));
			}
			remove
			{
				object foo;
				// TryRemove returns false for a handler that was never added, and UnsubscribeEvent
				// runs either way.
				bool ok = StatusChangedHandlers.TryRemove(value, out foo);
				UnsubscribeEvent(value, nameof(StatusChanged));
			}
		}

		/// <summary>
		/// Copies the identifying values into a new proxy, and CollectorID lands in ContractID
		/// through its setter. A null GenerateAction gives TargetHostID 0; otherwise TargetHostID
		/// is that action's HostID. The status starts null, and the target host and the caches
		/// start empty.
		/// </summary>
		public static implicit operator CollectorProxy(CoreLib.FunctionFactory collector)
		{
			var proxy = new CollectorProxy() { CollectorID = collector.CollectorID };
			var collectorTargetHost = collector.GenerateAction;
			proxy.TargetHostID = collectorTargetHost == null ? 0 : collectorTargetHost.HostID;
			proxy.SessionID = collector.SessionID;
			proxy.OriginalTarget = collector.OriginalTarget;
			proxy.FirstStartedAt = collector.FirstStartedAt;
			proxy.SentinelID = collector.SentinelID;
			proxy.HubSentinelID = collector.HubSentinelID;
			return proxy;
		}

		public static implicit operator CoreLib.FunctionFactory(CollectorProxy proxy)
		{
			return null;
		}

		private string sentinelID;
		/// <summary>
		/// Has no field of its own: it reads and writes the inherited ContractID, so the two always
		/// agree.
		/// </summary>
		public string CollectorID
		{
			get
			{
				return ContractID;
			}
			set
			{
				ContractID = value;
			}
		}

		public string SentinelID
		{
			get
			{
				return sentinelID;
			}
			set
			{
				sentinelID = value;
			}
		}

		private long hubSentinelID;
		public long HubSentinelID
		{
			get
			{
				return hubSentinelID;
			}
			set
			{
				hubSentinelID = value;
			}
		}

		/// <summary>
		/// The last status known on this side, null until some method sets it. GetStatus and
		/// GetStatusAsync assign it just before reading .Value, so those reads never meet null.
		/// </summary>
		private CollectorStatus? status;

		/// <summary>
		/// Records the status locally only, with no remote call. The first time Running arrives
		/// while FirstStartedAt is still default(DateTime), FirstStartedAt takes the Start of the
		/// remote GetDataTemporals(). Later Running values keep that first time.
		/// </summary>
		public void BuildNode(CollectorStatus newStatus)
		{
			status = newStatus;

			if (newStatus == CollectorStatus.Running)
				if (FirstStartedAt == default(DateTime))
				{
					this.FirstStartedAt = GetDataTemporals().Start;
				}
		}

		/// <summary>
		/// Refreshes the status from the remote side. If the service is not found, the local status
		/// becomes Closed before the exception is rethrown, so callers still see the failure. Other
		/// exceptions leave the status unchanged.
		/// </summary>
		public async Task<CollectorStatus> GetStatusAsync()
		{
			try
			{
				status = await DoRemoteFunctionAsync<CollectorStatus>(GetMemberName());
				return status.Value;
			}
			catch (ServiceNotFoundException)
			{
				status = CollectorStatus.Closed;
				throw;
			}
		}

		/// <summary>
		/// Marks the proxy Closed locally before the base cleanup, without sending a remote Close.
		/// </summary>
		public override void Dispose()
		{
			status = CollectorStatus.Closed;
			base.Dispose();
		}

		private DateTime firstStartedAt;
		public DateTime FirstStartedAt
		{
			get
			{
				return firstStartedAt;
			}
			set
			{
				firstStartedAt = value;
			}
		}

		private int targetHostID;
		public int TargetHostID
		{
			get
			{
				return targetHostID;
			}
			set
			{
				targetHostID = value;
			}
		}

		private string sessionID;
		public string SessionID
		{
			get
			{
				return sessionID;
			}
			set
			{
				sessionID = value;
			}
		}

		private string configurationID;
		public string ConfigurationID
		{
			get
			{
				return configurationID;
			}
			set
			{
				configurationID = value;
			}
		}

		private string originalTarget;
		public string OriginalTarget
		{
			get
			{
				return originalTarget;
			}
			set
			{
				originalTarget = value;
			}
		}

		// not used: trace intervals are session-specific, not collector-instance specific
		public TimeSpan TraceInterval { get; }

		private IHost targetHost;
		/// <summary>
		/// Loaded lazily. The first read fetches the target host remotely, then replaces it with
		/// the instance from GetHost, so the target shares the cached object and receives name
		/// updates. A null result is not kept, so every later read asks the remote side again.
		/// </summary>
		public IHost TargetHost
		{
			get
			{
				if (targetHost == null)
				{
					targetHost = GetTargetHost();
					if (targetHost != null)
						targetHost = GetHost(targetHost.HostID);
				}
				return targetHost;
			}
		}

		public event CoreLib.ClientHelper TargetHostChanged
		{
			add
			{
				SubscribeEvent(value, "TargetHostChanged");
			}
			remove
			{
				UnsubscribeEvent(value, "TargetHostChanged");
			}
		}
		/// <summary>
		/// Set by the first GetHost call, so OnHostNameChanged is attached only once per proxy.
		/// </summary>
		private bool hostNameChangedSubscribed;
		public event CoreLib.Deployment HostHasAlertChanged
		{
			add
			{
				SubscribeEvent(value, "HostHasAlertChanged");
			}
			remove
			{
				UnsubscribeEvent(value, "HostHasAlertChanged");
			}
		}
		public event CoreLib.ImageAttribute PersistenceModeChanged
		{
			add
			{
				SubscribeEvent(value, "PersistenceModeChanged");
			}
			remove
			{
				UnsubscribeEvent(value, "PersistenceModeChanged");
			}
		}

		public event CoreLib.PcitureType DynamicDnsModeChanged
		{
			add
			{
				SubscribeEvent(value, "DynamicDnsModeChanged");
			}
			remove
			{
				UnsubscribeEvent(value, "DynamicDnsModeChanged");
			}
		}

		public event CoreLib.DockingPaneSite HostNameChanged
		{
			add
			{
				SubscribeEvent(value, "HostNameChanged");
			}
			remove
			{
				UnsubscribeEvent(value, "HostNameChanged");
			}
		}

		public event CoreLib.EmulatorLoader TraceHopEvent
		{
			add
			{
				SubscribeEvent(value, "TraceHopEvent");
			}
			remove
			{
				UnsubscribeEvent(value, "TraceHopEvent");
			}
		}
		public event CoreLib.PackageEventArgs CommentsChanged
		{
			add
			{
				SubscribeEvent(value, nameof(CommentsChanged));
			}
			remove
			{
				UnsubscribeEvent(value, nameof(CommentsChanged));
			}
		}
		public event CoreLib.AssistantDictionary ConfigurationChanged
		{
			add
			{
				SubscribeEvent(value, nameof(ConfigurationChanged));
			}
			remove
			{
				UnsubscribeEvent(value, nameof(ConfigurationChanged));
			}
		}

		public event CoreLib.ClientConverter TraceIntervalChanged
		{
			add
			{
				SubscribeEvent(value, nameof(TraceIntervalChanged));
			}
			remove
			{
				UnsubscribeEvent(value, nameof(TraceIntervalChanged));
			}
		}

		public event Action<string> UINotice
		{
			add
			{
				SubscribeEvent(value, nameof(UINotice));
			}
			remove
			{
				UnsubscribeEvent(value, nameof(UINotice));
			}
		}

		private Dictionary<int, IHost> hostCache = new Dictionary<int, IHost>();
		/// <summary>
		/// Changes the names on the cached IHost object itself, so every caller already holding
		/// that object sees the new alias and host name. IDs that are not in the cache are ignored.
		/// </summary>
		private void OnHostNameChanged(IHostNameResolutionArgs args)
		{
			if (hostCache.TryGetValue(args.HostID, out IHost host))
			{
				host.AliasName = args.AliasName;
				host.HostName = args.HostName;
			}
		}

		/// <summary>
		/// Keyed by handler delegate, with this proxy stored as each value.
		/// </summary>
		private ConcurrentDictionary<CoreLib.FormInfo, Object> StatusChangedHandlers = new ConcurrentDictionary<CoreLib.FormInfo, object>();

		public void BuildActivity(TimeSpan interval)
		{
			this.DoRemoteFunction(GetMemberName(), interval);
		}

		public async System.Threading.Tasks.Task<SessionPersistenceMode> GetPersistenceModeAsync()
		{
			return await DoRemoteFunctionAsync<SessionPersistenceMode>(GetMemberName());
		}

		public System.Threading.Tasks.Task SetPersistenceMode(SessionPersistenceMode newMode)
		{
			return DoRemoteFunctionAsync(GetMemberName(), newMode);
		}

		public void SetDynamicDnsMode(DynamicDnsMode newMode)
		{
			this.DoRemoteFunction(GetMemberName(), newMode);
		}

		/// <summary>
		/// Returns true when the exception counts as a lost connection, either through
		/// CoreLib.StreamAttribute.JoinDisk or by being a ServiceNotFoundException; only then does
		/// the local status become Closed.
		/// </summary>
		private bool HandleConnectionFailure(Exception exception)
		{
			bool ok = CoreLib.StreamAttribute.JoinDisk(exception) || exception is Remoting.ServiceNotFoundException;

			if (ok)
			{
				status = CollectorStatus.Closed;
			}
			return ok;
		}

		public IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
		{
			return this.DoRemoteFunction<IRouteHostStats>(GetMemberName(), startDatime, endDatime, StatDefIDs);
		}

		public IDateTimeRange GetDataTemporals()
		{
			return this.DoRemoteFunction<IDateTimeRange>(GetMemberName());
		}

		public void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, Int32 extraSamplesBefore, Int32 maxSamplesToLoad)
		{
			this.DoRemoteFunction(GetMemberName(), startTime, endTime, extraSamplesBefore, maxSamplesToLoad);
		}

		public float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime)
		{
			return base.DoRemoteFunction<float>(GetMemberName(), startTime, endTime);
		}

		public String GetConfigurationName()
		{
			return base.DoRemoteFunction<String>(GetMemberName());
		}

		public Task<String> GetConfigurationNameAsync()
		{
			return base.DoRemoteFunctionAsync<String>(GetMemberName());
		}

		public void SetConfiguration(String configID)
		{
			base.DoRemoteFunction(GetMemberName(), configID);
		}

		public Task<TimeSpan> GetTraceIntervalAsync()
		{
			return base.DoRemoteFunctionAsync<TimeSpan>(GetMemberName());
		}

		public void SetTraceInterval(TimeSpan interval)
		{
			base.DoRemoteFunction(GetMemberName(), interval);
		}

		public String GetSentinelName()
		{
			return base.DoRemoteFunction<String>(GetMemberName());
		}

		public Task<String> GetSentinelNameAsync()
		{
			return base.DoRemoteFunctionAsync<String>(GetMemberName());
		}

		/// <summary>
		/// The local status reads Paused before the remote call runs, even if that call throws, and
		/// the status the call returns is not stored.
		/// </summary>
		public CollectorStatus Pause()
		{
			this.status = CollectorStatus.Paused;
			return base.DoRemoteFunction<CollectorStatus>(GetMemberName());
		}

		public Task<CollectorStatus> PauseAsync()
		{
			this.status = CollectorStatus.Paused;
			return base.DoRemoteFunctionAsync<CollectorStatus>(GetMemberName());
		}

		public Int32 FindHostByIP(IPAddress ip)
		{
			return base.DoRemoteFunction<Int32>(GetMemberName(), ip);
		}

		/// <summary>
		/// Checks the cache under a lock, then resolves the host outside the lock. A second locked
		/// check keeps whichever instance was cached first for that ID, so callers racing on the
		/// same ID all share one object. A null host is returned but not cached, so the next call
		/// fetches it again.
		/// </summary>
		public IHost GetHost(Int32 hostID)
		{
			if (!this.hostNameChangedSubscribed)
			{
				this.hostNameChangedSubscribed = true;
				HostNameChanged += this.OnHostNameChanged;
			}
			IHost host = null;
			lock (hostCache)
			{
				if (hostCache.TryGetValue(hostID, out host))
				{
					return host;
				}
			}

			// Reads the targetHost field directly rather than the TargetHost property, so this
			// check never starts a remote fetch of the target.
			if (targetHost != null && targetHost.HostID == hostID)
				host = targetHost;
			else
				host = base.DoRemoteFunction<IHost>(GetMemberName(), hostID);

			if (host != null) lock (hostCache)
				{
					if (hostCache.TryGetValue(hostID, out IHost foundHost))
					{
						host = foundHost;
					}
					else
					{
						hostCache.Add(hostID, host);
					}
				}

			return host;
		}

		public Int32 UpdateFunction()
		{
			return this.DoRemoteFunction<Int32>(GetMemberName());
		}

		public System.Collections.Generic.IList<IComment> GetComments()
		{
			return this.DoRemoteFunction<System.Collections.Generic.IList<IComment>>(GetMemberName());
		}

		public override void SetTransport(Remoting.IClientTransport transport)
		{
			base.SetTransport(transport);
		}

		public IComment GetComment(DateTime date, Double maxDiffMinutes)
		{
			return base.DoRemoteFunction<IComment>(GetMemberName(), date, maxDiffMinutes);
		}

		public IComment UpdateComment(IComment comment, CommentAction action)
		{
			return base.DoRemoteFunction<IComment>(GetMemberName(), comment, action);
		}

		public Boolean HasBeenPersisted()
		{
			return base.DoRemoteFunction<Boolean>(GetMemberName());
		}

		/// <summary>
		/// Calls GetHost once per ID, in order, so the array has one entry per input, duplicates
		/// and nulls included. Cached IDs skip the remote call.
		/// </summary>
		public IHost[] GetHosts(Int32[] hostIDs)
		{
			var hosts = new System.Collections.Generic.List<IHost>();
			foreach (Int32 hostID in hostIDs)
			{
				hosts.Add(this.GetHost(hostID));
			}
			return hosts.ToArray();
		}

		private Dictionary<int, IHostEvents> hostEventsCache = new Dictionary<int, IHostEvents>();

		/// <summary>
		/// Caches only non-null results, with no lock and no removal; a null result is fetched
		/// again on the next call.
		/// </summary>
		public IHostEvents GetHostEvents(Int32 hostID)
		{
			IHostEvents hostEvents = default(IHostEvents);
			if (!this.hostEventsCache.TryGetValue(hostID, out hostEvents))
			{
				hostEvents = base.DoRemoteFunction<IHostEvents>(GetMemberName(), hostID);
				if (hostEvents != null)
				{
					this.hostEventsCache.Add(hostID, hostEvents);
				}
			}
			return hostEvents;
		}

		public void ReResolveDnsName(Int32 hostID)
		{
			base.DoRemoteFunction(GetMemberName(), hostID);
		}

		/// <summary>
		/// Changes the cached alias before the remote call, so local readers see the new name at
		/// once, even if the remote rename then throws.
		/// </summary>
		public void RenameHost(Int32 hostID, String name)
		{
			if (this.hostCache.TryGetValue(hostID, out IHost host))
			{
				host.AliasName = name;
			}
			base.DoRemoteFunction(GetMemberName(), hostID, name);
		}

		public String GetCsvString(Boolean wideFormat, String dateFormat, Int64 focusDateStart, Int64 focusDateEnd)
		{
			return base.DoRemoteFunction<String>(GetMemberName(), wideFormat, dateFormat, focusDateStart, focusDateEnd);
		}

		public void SetHostHasAlert(Int32 hostID, Boolean hasAlert)
		{
			base.DoRemoteFunction(GetMemberName(), hostID, hasAlert);
		}

		private Dictionary<int, bool> hostAlerts = new Dictionary<int, bool>();
		/// <summary>
		/// Stores the latest flag for each host, overwriting any earlier value.
		/// </summary>
		private void OnHostHasAlertChanged(IHostHasAlertChangedArgs args)
		{
			this.hostAlerts[args.HostID] = args.HasAlert;
		}

		public void PersistEntities(String progressLoaderID)
		{
			base.DoRemoteFunction(GetMemberName(), progressLoaderID);
		}

		public Boolean RequiresEntireDataAggregation()
		{
			return base.DoRemoteFunction<Boolean>(GetMemberName());
		}

		public CollectorStatus AdminAppropriation(bool disable)
		{
			return base.DoRemoteFunction<CollectorStatus>(GetMemberName(), disable);
		}

		public IHost GetTargetHost()
		{
			return base.DoRemoteFunction<IHost>(GetMemberName());
		}

		public SessionPersistenceMode GetPersistenceMode()
		{
			return base.DoRemoteFunction<SessionPersistenceMode>(GetMemberName());
		}

		/// <summary>
		/// A locally stored flag takes precedence. Only hosts with no entry cause a remote call,
		/// and that answer is not stored.
		/// </summary>
		public Boolean HostHasAlert(Int32 hostID)
		{
			if (this.hostAlerts.TryGetValue(hostID, out bool hasAlert))
				return hasAlert;
			return base.DoRemoteFunction<Boolean>(GetMemberName(), hostID);
		}

		public CollectorStatus GetStatus()
		{
			status = base.DoRemoteFunction<CollectorStatus>(GetMemberName());
			return status.Value;
		}

		/// <summary>
		/// The local status becomes Closed before the remote call, whatever that call returns or
		/// throws.
		/// </summary>
		public CollectorStatus Close(Boolean allCollectorsClosing)
		{
			this.status = CollectorStatus.Closed;
			return base.DoRemoteFunction<CollectorStatus>(GetMemberName(), allCollectorsClosing);
		}

		/// <summary>
		/// Sets Running directly rather than through BuildNode, so Start does not fill in
		/// FirstStartedAt.
		/// </summary>
		public CollectorStatus Start()
		{
			this.status = CollectorStatus.Running;
			return base.DoRemoteFunction<CollectorStatus>(GetMemberName());
		}

		public String GetConfigurationID()
		{
			return base.DoRemoteFunction<String>(GetMemberName());
		}

		public Task<String> GetConfigurationIDAsync()
		{
			return base.DoRemoteFunctionAsync<String>(GetMemberName());
		}

		public TimeSpan GetTraceInterval()
		{
			return base.DoRemoteFunction<TimeSpan>(GetMemberName());
		}

		public IRouteHostStats GetTraceStatsByHostIDs(Int32[] hostIDs, DateTime startDatime, DateTime endDatime, Int32[] StatDefIDs)
		{
			return base.DoRemoteFunction<IRouteHostStats>(GetMemberName(), hostIDs, startDatime, endDatime, StatDefIDs);
		}

		public IDataPointBuckets GetDataPointBuckets(Int32 hostID, DateTime startTime, DateTime endTime, Int64 ticksPerPoint, Boolean includeJitter)
		{
			return base.DoRemoteFunction<IDataPointBuckets>(GetMemberName(), hostID, startTime, endTime, ticksPerPoint, includeJitter);
		}
	}
}
