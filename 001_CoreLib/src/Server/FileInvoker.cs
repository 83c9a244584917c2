/*
 * Keeps a lock-guarded list of collector and host pairs for a remotable summary, subscribes to
 * each pair's collector and host events, and re-raises them through its own events. Entries are
 * added by the constructor in all-targets mode, by AddHost, or when a collector reports Started.
 * They are removed by RemoveHost, RemoveAllHostsFromSession, a Closed status, or Dispose. Each add
 * and remove raises SummaryChanged with HostAdded or HostRemoved. Work inside the lock is limited
 * to reading or changing the list; handler wiring and outgoing events run after it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Remoting;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib {

	[HasSurrogateType(typeof(SummaryProxy))]
	public class FileInvoker: RemotableService, ISummary {

		/// <summary>
		/// The list is also the lock object, and every access in this class takes that lock.
		/// </summary>
		List<ProjectLayout>
			hosts = new List<ProjectLayout>();
		EmulatorOptions
			controller;
		bool
			isAllTargets;
		string
			uniqueID, name, configurationID;
		int
			dbID;
		/// <summary>
		/// In all-targets mode, the constructor adds each collector returned by SplitAspect with
		/// its TargetHost. It also listens to the controller's CollectionStatusEvent, so collectors
		/// that start later are added through OnCollectorStatus.
		/// </summary>
		public FileInvoker(EmulatorOptions controller, bool isAllTargets, IServerTransport transport, string name, string uniqueID) : base(transport, MenuItemInfo.JoinDisk(53033), false) {
			this.controller = controller;
			IsAllTargets = isAllTargets;
			this.name = name;
			UniqueID = uniqueID;
			ConfigurationID = controller.DefaultConfigurationID;
			if (IsAllTargets) {
				var collectors = this.controller.SplitAspect();
				for (int i = 0; i < (int)MemoryManager.JoinDisk(collectors); i++) {
					var collector = collectors[i];
					OrderStub(collector, collector.TargetHost);
				}
				this.controller.CollectionStatusEvent += OnCollectorStatus;
			}
		}
		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while other threads add
		/// or remove entries. Assigning this property always throws.
		/// </summary>
		public List<ISummaryItem> Hosts {
			get {
				lock (hosts)
				return hosts.Cast<ISummaryItem>().ToList();
			}
			set => throw new InvalidOperationException();
		}
		public bool IsAllTargets {
			get => isAllTargets;
			set => isAllTargets = value;
		}
		public string UniqueID {
			get => uniqueID;
			set => uniqueID = value;
		}
		public int DbID {
			get => dbID;
			set => dbID = value;
		}
		public string Name {
			get => name;
			set => SetName(value);
		}
		public void SetName(string newName) {
			// The name changes, and SummaryRenamed fires, only when EditorHelper.JoinDisk returns
			// true for the current and new names.
			if (EditorHelper.JoinDisk(name, newName)) {
				name = newName;
				SummaryRenamed?.Invoke(UniqueID, name);
			}
		}
		public string ConfigurationID {
			get => configurationID;
			set => configurationID = value;
		}
		public void SetConfigID(string configID) {
			ConfigurationID = configID;
		}
		/// <summary>
		/// Does the same assignment as SetConfigID, but on a thread-pool thread and without taking
		/// the lock.
		/// </summary>
		public async Task SetConfigIDAsync(string configID) {
			await Task.Run(() => {
				ConfigurationID = configID;
			}).ConfigureAwait(false);
		}
		public event EmulatorLoader TraceHopEvent;
		public event DockingPaneSite HostNameResolved;
		public event ClientHelper TargetHostChanged;
		public event PcitureInfo SummaryChanged;
		public event DockingPaneSet SummaryRenamed;
		public event AssistantDictionary CollectorConfigurationChanged;
		public event MemorySettings CollectorStatusChanged;
		public event ClientConverter CollectorTraceIntervalChanged;
		/// <summary>
		/// Matches collector IDs through SelectionContext.JoinDisk and host IDs exactly, returning
		/// the first match or null.
		/// </summary>
		public ProjectLayout Allocate(string collectorID, int hostID) {
			lock (hosts) {
				foreach (var host in hosts) {
					if (SelectionContext.JoinDisk(host.CollectorID, collectorID)) {
						if (host.HostID == hostID) {
							return host;
						}
					}
				}
			}
			return null;
		}
		public void AddHost(string collectorID, int hostID) {
			try {
				// Blocks on the async lookup. An unknown collector or host adds nothing and raises
				// no error. Any exception, including one from OrderStub, is rethrown as a plain
				// Exception whose message contains only the inner message.
				var collector = this.controller.GetCollectorByIDAsync(collectorID).GetAwaiter().GetResult();
				var host = collector != null ? collector.GetHost(hostID) : null;
				if (host != null)
					OrderStub(collector, host);
			} catch (Exception ex) {
				throw new Exception(string.Format(MenuItemInfo.JoinDisk(50021), ex.Message));
			}
		}
		/// <summary>
		/// A null collector or host is ignored.
		/// </summary>
		public void OrderStub(ICollector collector, IHost host, int dbID = 0) {
			if (collector == null || host == null)
				return;
			ProjectLayout collectorHost;
			lock (hosts) {
				// The duplicate check and the insert share one lock, so concurrent calls for the
				// same pair add one entry. A duplicate returns before any handlers are attached.
				var existing = hosts.FirstOrDefault(item => SelectionContext.JoinDisk(item.CollectorID, collector.CollectorID) && item.HostID == host.HostID);
				if (existing != null)
					return;
				collectorHost = new ProjectLayout();
				collectorHost.HostEvents = collector.GetHostEvents(host.HostID);
				collectorHost.Collector = collector;
				collectorHost.CollectorID = collector.CollectorID;
				collectorHost.HostID = host.HostID;
				collectorHost.DbID = dbID;
				hosts.Add(collectorHost);
			}
			// Handlers are attached after the lock is released. Collector handlers are attached
			// once for each entry added here.
			collector.StatusChanged += OnCollectorStatus;
			collector.TargetHostChanged += OnTargetHostChanged;
			collector.ConfigurationChanged += OnConfigurationChanged;
			collector.TraceIntervalChanged += OnTraceIntervalChanged;
			collectorHost.HostEvents.HostNameChanged += OnHostNameChanged;
			collectorHost.HostEvents.TraceHop += OnTraceHop;
			SummaryChanged?.Invoke(new PluginProvider {
				SummaryGuid = UniqueID,
				ChangeType = SummaryChangeType.HostAdded,
				CollectorID = collector.CollectorID,
				HostID = host.HostID
			});
		}
		void OnConfigurationChanged(IConfigurationChangedArgs args) => CollectorConfigurationChanged?.Invoke(args);
		void OnTraceIntervalChanged(ITraceIntervalChangedArgs args) => CollectorTraceIntervalChanged?.Invoke(args);
		/// <summary>
		/// Detaches from the controller first, so no status event can add entries during teardown.
		/// The entries are then copied and cleared under the lock and unhooked outside it. No
		/// SummaryChanged is raised.
		/// </summary>
		public override void Dispose() {
			controller.CollectionStatusEvent -= OnCollectorStatus;
			IEnumerable<ProjectLayout> aspects;
			lock (hosts) {
				aspects = hosts.ToList();
				hosts.Clear();
			}
			foreach (var aspect in aspects) {
				if (aspect != null) {
					if (aspect.Collector != null) {
						aspect.Collector.StatusChanged -= OnCollectorStatus;
						aspect.Collector.TargetHostChanged -= OnTargetHostChanged;
						aspect.Collector.ConfigurationChanged -= OnConfigurationChanged;
						aspect.Collector.TraceIntervalChanged -= OnTraceIntervalChanged;
					}
					if (aspect.HostEvents != null) {
						aspect.HostEvents.HostNameChanged -= OnHostNameChanged;
						aspect.HostEvents.TraceHop -= OnTraceHop;
					}
				}
			}
			base.Dispose();
		}
		void OnTraceHop(ITraceEventArgs args) => TraceHopEvent?.Invoke(args);
		void OnHostNameChanged(IHostNameResolutionArgs args) => HostNameResolved?.Invoke(args);
		/// <summary>
		/// The same handler serves the controller's CollectionStatusEvent and each collector's
		/// StatusChanged. Closed removes entries without forwarding args. Paused and Started notify
		/// once per matching entry, then forward the args.
		/// </summary>
		void OnCollectorStatus(ICollectorStatusEventArgs args) {
			if (args.Action == CollectorAction.Closed) {
				IEnumerable<ProjectLayout> aspects;
				lock (hosts) {
					aspects = hosts.Where(aspect => SelectionContext.JoinDisk(aspect.CollectorID, args.CollectorID)).ToList();
				}
				foreach (var aspect in aspects) {
					// This repeats the filter that built the snapshot, so it matches every entry.
					if (SelectionContext.JoinDisk(aspect.CollectorID, args.CollectorID))
						RemoveItem(aspect);
				}
			} else if (args.Action == CollectorAction.Paused) {
				IEnumerable<ProjectLayout> aspects;
				lock (hosts) {
					aspects = hosts.Where(aspect => SelectionContext.JoinDisk(aspect.CollectorID, args.CollectorID)).ToList();
				}
				foreach (var aspect in aspects) {
					NotifyChange(SummaryChangeType.CollectorPaused, aspect);
				}
				CollectorStatusChanged?.Invoke(args);
			} else if (args.Action == CollectorAction.Started) {
				// Repeated Started events add nothing, because OrderStub skips duplicates. A newly
				// added entry appears in the snapshot below, so it gets both HostAdded and
				// CollectorStarted.
				if (IsAllTargets) {
					var collector = this.controller.GetCollectorByID(args.CollectorID);
					if (collector != null) {
						OrderStub(collector, collector.TargetHost);
					}
				}
				IEnumerable<ProjectLayout> aspects;
				lock (hosts) {
					aspects = hosts.Where(aspect => SelectionContext.JoinDisk(aspect.CollectorID, args.CollectorID)).ToList();
				}
				foreach (var aspect in aspects) {
					NotifyChange(SummaryChangeType.CollectorStarted, aspect);
				}
				CollectorStatusChanged?.Invoke(args);
			}
		}
		void OnTargetHostChanged(ITargetHostChangedArgs args) => TargetHostChanged?.Invoke(args);
		void NotifyChange(SummaryChangeType changeType, ISummaryItem item) {
			SummaryChanged?.Invoke(new PluginProvider {
				ChangeType = changeType,
				CollectorID = item.CollectorID,
				HostID = item.HostID,
				SummaryGuid = UniqueID
			});
		}
		public void RemoveAllHostsFromSession(string sessionID) {
			// An unknown session, where OpenPlugin returns null, leaves the list unchanged.
			var session = this.controller.OpenPlugin(sessionID);
			if (session != null) {
				IEnumerable<ProjectLayout> aspects;
				lock (hosts) {
					aspects = hosts.Where(aspect => SelectionContext.JoinDisk(aspect.CollectorID, session.CollectorID)).ToList();
				}
				foreach (var aspect in aspects)
					RemoveItem(aspect);
			}
		}
		public void RemoveHost(string collectorID, int hostID) {
			ProjectLayout aspect;
			lock (hosts) {
				aspect = hosts.FirstOrDefault(item => SelectionContext.JoinDisk(item.CollectorID, collectorID) && item.HostID == hostID);
			}
			if (aspect != null) {
				RemoveItem(aspect);
			}
		}
		/// <summary>
		/// Removes every entry matching the pair and detaches only the host-level handlers, found
		/// again through the controller. Collector-level subscriptions stay until Dispose.
		/// HostRemoved is raised even if no entry matched.
		/// </summary>
		void RemoveItem(ISummaryItem item) {
			lock (hosts) {
				hosts.RemoveAll(aspect => SelectionContext.JoinDisk(aspect.CollectorID, item.CollectorID) && aspect.HostID == item.HostID);
			}
			var collector = this.controller.EnableServer(item.CollectorID);
			var hostEvents = collector?.GetHostEvents(item.HostID);
			if (hostEvents != null) {
				hostEvents.HostNameChanged -= OnHostNameChanged;
				hostEvents.TraceHop -= OnTraceHop;
			}
			SummaryChanged?.Invoke(new PluginProvider {
				ChangeType = SummaryChangeType.HostRemoved,
				CollectorID = item.CollectorID,
				HostID = item.HostID,
				SummaryGuid = UniqueID
			});
		}
		public bool AnyRequireEntireDataAggregation() {
			lock (hosts) {
				// Returns false when the list is empty. Otherwise it checks each entry's collector
				// through NodeToken.JoinDisk while holding the lock.
				return hosts.Any(aspect => NodeToken.JoinDisk(aspect.Collector).EntireDataAggregationRequired);
			}
		}
		/// <summary>
		/// The explicit interface member reads and writes the base class's ContractID.
		/// </summary>
		string ISummary.ContractID { get => base.ContractID; set => base.ContractID = value; }
	}
}
