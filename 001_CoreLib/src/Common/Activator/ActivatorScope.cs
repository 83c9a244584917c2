using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace CoreLib {
    
    /// <summary>
    /// Combines the remoting base with the ping-server and IDisposable contracts; the constructor
    /// passes the class name and transport straight to the base, which every forwarding call below
    /// then uses.
    /// </summary>
    public class ActivatorScope : Remoting.Remotable, Seldevel.Controller.IPingServer,IDisposable {
        /// <summary>
        /// a dictionary of collector ids to their CollectorProxy classes.
        /// </summary>
        Dictionary<string, System.Threading.Tasks.TaskCompletionSource<Seldevel.Controller.CollectorProxy>> collectors = new Dictionary<string, System.Threading.Tasks.TaskCompletionSource<Seldevel.Controller.CollectorProxy>>();

        static int orderStub;

        public ActivatorScope(string clazz, Remoting.IClientTransport store) :
            base(clazz,store) {
        }

        static ActivatorScope() { }

        private static int OrderStub() {
            return Interlocked.Increment(ref orderStub);
        }

        #region Remotable methods (we don't need to write the stub methods in these)
        /// <summary>
        /// Every event here keeps no local delegate list: add and remove hand the handler to the
        /// base SubscribeEvent and UnsubscribeEvent, so subscription state lives in the remoting
        /// layer and not in this class.
        /// </summary>
        public event Dialog AggregationProcessStateChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event GroupToken SessionPersistenceUpdated { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event DeploymentDictionary SquadListUpdated { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event RegistryStack SquadStartedRunning { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event MethodTable SummaryListUpdated { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event FormInfo CollectionStatusEvent { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        /// <summary>
        /// Unlike its neighbours, this event uses the standard EventHandler shape with
        /// ICollectorViewEventArgs, but it is routed through the same base subscribe and
        /// unsubscribe calls.
        /// </summary>
        public event EventHandler<Seldevel.Controller.ICollectorViewEventArgs> SelectDockingPane { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event ImageStack SettingsChangedEvent { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event ImageCollection MagnetoClientChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event ImageLoader MagnetoConnectionChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event ProcessConverter SentinelConnectionChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event OptionsDictionary MagnetoSentinelOnlineStatusChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event PaneFactory SentinelOfflineNotification { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event SolutionEditor MagHubProtocolConfigured { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event PluginAttribute MagnetoClientConnectionChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event PageContext SentinelLndDeviceDataReceived { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public event IconTree MagHubMessageNeedsDisplayed { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }



        /// <summary>
        /// The forwarding pattern used throughout: the lambda with a ref parameter names this
        /// method as a method group, GetMemberName turns it into the member name, and
        /// DoRemoteFunction sends that name with no arguments and returns the remote string.
        /// </summary>
        public string GetCustomDataFolder() {
            return base.DoRemoteFunction<string>(GetMemberName((ref ActivatorScope x) => x.GetCustomDataFolder));
        }
        
        /// <summary>
        /// Gets a collector via its collector ID and Sets up a CollectorProxy to represent it.
        /// </summary>
        public Seldevel.Controller.ICollector GetCollectorByID ( string collectorID ) {
            // A null ID returns null before the cache is touched; a Dictionary lookup with a null
            // key would throw ArgumentNullException.
            if ( collectorID == null )
                return null;

            // The completion source lets concurrent callers for the same ID share a single remote
            // lookup: only the first caller creates it, and the rest wait on its task.
            System.Threading.Tasks.TaskCompletionSource<Seldevel.Controller.CollectorProxy> t;
            var created = false;
            // Only the check-and-insert runs under the lock; the remote call below runs outside
            // it, so a slow lookup for one ID does not block lookups or evictions for other IDs.
            lock ( collectors ) {
                if ( !collectors.TryGetValue ( collectorID, out t ) ) {
                    created = true;
                    t = new System.Threading.Tasks.TaskCompletionSource<Seldevel.Controller.CollectorProxy> ();
                    collectors.Add ( collectorID, t );
                }
            }
            // Only the caller that inserted the entry performs the remote fetch; for example, if
            // two threads ask for "A" at the same time, one sets created and calls the remote
            // side, while the other skips this block and blocks on the shared task.
            if ( created ) {
                try {
                    var proxy = base.DoRemoteFunction<Seldevel.Controller.CollectorProxy> ( GetMemberName ( (ref ActivatorScope x) => x.GetCollectorByID ), collectorID );
                    // A null proxy is not cached: the entry is removed before the result is set,
                    // so waiting callers receive null and the next call for this ID tries the
                    // remote side again.
                    if ( proxy == null ) {
                        lock ( collectors ) {
                            collectors.Remove ( collectorID );
                        }
                        t.SetResult ( null );
                        return null;
                    }
                    // The status handler is attached before SetResult, so any caller released by
                    // the task already gets a proxy whose Closed status evicts it from the cache.
                    proxy.StatusChanged += Proxy_CollectorStatus;
                    // Registers, under the name "StatusChanged", an action that passes each new
                    // status to the proxy's BuildNode.
                    proxy.SubscribeEventFirstCalled ( "StatusChanged", new Action<Seldevel.Controller.ICollectorStatusEventArgs>( x => proxy.BuildNode ( x.NewStatus ) ) );
                    t.SetResult ( proxy );
                } catch ( Exception e ) {
                    lock ( collectors ) {
                        collectors.Remove ( collectorID );
                    }
                    t.SetException ( e );
                    throw;
                }
            }

            //you could return this and not block on the result
            return t.Task.GetAwaiter ().GetResult ();
        }

        /// <summary>
        /// Runs the blocking lookup on a thread-pool thread; that thread stays occupied while the
        /// call waits on the remote side or on another caller's pending lookup.
        /// </summary>
        public System.Threading.Tasks.Task<Seldevel.Controller.ICollector> GetCollectorByIDAsync(string collectorID) {
            return System.Threading.Tasks.Task.Run(()=>GetCollectorByID(collectorID));
        }

        public string GetCollectorIDBySessionID ( string sessionID ) {
            return base.DoRemoteFunction<string> ( GetMemberName ( (ref ActivatorScope x) => x.GetCollectorIDBySessionID ), sessionID );
        }

        /// <summary>
        /// Eviction key is the collector ID carried in the event arguments; once a collector
        /// closes, the next GetCollectorByID for that ID fetches and wires a fresh proxy. Removing
        /// an ID that is no longer present simply returns false.
        /// </summary>
        private void Proxy_CollectorStatus(Seldevel.Controller.ICollectorStatusEventArgs x) {
            if ( x.NewStatus == Seldevel.Controller.CollectorStatus.Closed ) {
                lock ( collectors ) {
                    collectors.Remove ( x.CollectorID );
                }
            }
        }

        /// <summary>
        /// Fire-and-return forwarding with no result; both the URL and the selfConfig flag are sent
        /// in order to the remote member of the same name.
        /// </summary>
        public void UseMagHubConfigUrl(string urlConfig, bool selfConfig) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.UseMagHubConfigUrl), urlConfig, selfConfig);
        }

        /// <summary>
        /// Task-returning methods such as this one use DoRemoteFunctionAsync, so the caller awaits
        /// the remote bool instead of blocking; all four discovery flags are passed through
        /// unchanged.
        /// </summary>
        public System.Threading.Tasks.Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp, bool useSubnetping, bool useZeroconf) {
            return base.DoRemoteFunctionAsync<bool>(GetMemberName((ref ActivatorScope x) => x.StartLndOnSentinel), sentinelID, requestGuid, useArp, useSsdp, useSubnetping, useZeroconf);
        }

        public System.Threading.Tasks.Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid) {
            return base.DoRemoteFunctionAsync<bool>(GetMemberName((ref ActivatorScope x) => x.StopLndOnSentinel), sentinelID, requestGuid);
        }

        public System.Threading.Tasks.Task<Seldevel.Model.ISentinelConnectionInfo> GetSentinelConnectionInfo() {
            return base.DoRemoteFunctionAsync<Seldevel.Model.ISentinelConnectionInfo>(GetMemberName((ref ActivatorScope x) => x.GetSentinelConnectionInfo));
        }
        public System.Threading.Tasks.Task<Seldevel.Model.IMagnetoConnectionInfo> GetMagnetoConnectionInfo() {
            return base.DoRemoteFunctionAsync<Seldevel.Model.IMagnetoConnectionInfo>(GetMemberName((ref ActivatorScope x) => x.GetMagnetoConnectionInfo));
        }
        public System.Threading.Tasks.Task<string> EnableMagnetoFromLicense(string magnetoName) {
            return base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.EnableMagnetoFromLicense), magnetoName);
        }
        public void DisableController() {

            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.DisableController));
        }
        public System.Threading.Tasks.Task DisableLocalAgent() {
            return base.DoRemoteFunctionAsync(GetMemberName((ref ActivatorScope x) => x.DisableLocalAgent));
        }
        public System.Threading.Tasks.Task<Seldevel.Persistence.ISessionSnapshot[]> GetUnloadedMagnetoSessions() {
            return base.DoRemoteFunctionAsync<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName((ref ActivatorScope x) => x.GetUnloadedMagnetoSessions));
        }
        public System.Threading.Tasks.Task<bool> IsMagnetoEnabledAsync() {
            return base.DoRemoteFunctionAsync<bool>(GetMemberName((ref ActivatorScope x) => x.IsMagnetoEnabledAsync));
        }
        public System.Threading.Tasks.Task<bool> IsSentinelEnabled() {
            return base.DoRemoteFunctionAsync<bool>(GetMemberName((ref ActivatorScope x) => x.IsSentinelEnabled));
        }
        public System.Threading.Tasks.Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, long sentinelID, bool waitForFirstTrace) {
            return base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.CreateNewTraceOnSentinel), targetDescription, configID, traceInterval, sentinelID, waitForFirstTrace);
        }

        /// <summary>
        /// The synchronous and asynchronous trace-creation methods take the same seven arguments in
        /// the same order, and each sends its own member name.
        /// </summary>
        public string CreateNewTrace(string targetDescription, System.Net.IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart) {
            return base.DoRemoteFunction<string>(GetMemberName((ref ActivatorScope x) => x.CreateNewTrace), targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, autoStart);
        }
        public System.Threading.Tasks.Task<string> CreateNewTraceAsync(string targetDescription, System.Net.IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart) {
            return base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.CreateNewTraceAsync), targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, autoStart);
        }
        public string LoadSession(string sessionID) {
            return base.DoRemoteFunction<string>(GetMemberName((ref ActivatorScope x) => x.LoadSession), sessionID);
        }
        public string DeleteSession(string sessionID) {
            return base.DoRemoteFunction<string>(GetMemberName((ref ActivatorScope x) => x.DeleteSession), sessionID);
        }
        /// <summary>
        /// This async wrapper awaits the remote call but sends the member name of the synchronous
        /// DeleteSession, so both methods address the same remote member.
        /// </summary>
        public async System.Threading.Tasks.Task<string> DeleteSessionAsync(string sessionID) {
            return await base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.DeleteSession), sessionID);
        }
        public bool ContainsCollectorKey(string collectorID) {
            return base.DoRemoteFunction<bool>(GetMemberName((ref ActivatorScope x) => x.ContainsCollectorKey), collectorID);
        }
        public void CloseAdHocsSessions() {

            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.CloseAdHocsSessions));
        }
        public bool IsPersistenceInitialized() {
            return base.DoRemoteFunction<bool>(GetMemberName((ref ActivatorScope x) => x.IsPersistenceInitialized));
        }
        public override void Dispose() {
            base.Dispose();
        }

        public long GetSampleCountForSession(string sessionID) {
            return base.DoRemoteFunction<long>(GetMemberName((ref ActivatorScope x) => x.GetSampleCountForSession), sessionID);
        }

        public Seldevel.Persistence.ISessionSnapshot[] GetAllStoredSessions() {
            return base.DoRemoteFunction<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName((ref ActivatorScope x) => x.GetAllStoredSessions));
        }

        public System.Threading.Tasks.Task<Seldevel.Persistence.ISessionSnapshot[]> GetAllStoredSessionsAsync() {
            return base.DoRemoteFunctionAsync<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName((ref ActivatorScope x) => x.GetAllStoredSessionsAsync));
        }
        public Seldevel.Persistence.ISessionSnapshot[] ViewBookmark() {
            return base.DoRemoteFunction<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName((ref ActivatorScope x) => x.ViewBookmark));
        }
        public bool HasStoredSessions() {
            return base.DoRemoteFunction<bool>(GetMemberName((ref ActivatorScope x) => x.HasStoredSessions));
        }
        public bool HasAnyCollectors() {
            return base.DoRemoteFunction<bool>(GetMemberName((ref ActivatorScope x) => x.HasAnyCollectors));
        }

        public void ThrowTextException() {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.ThrowTextException));
        }
        public int CollectorCount() {
            return base.DoRemoteFunction<int>(GetMemberName((ref ActivatorScope x) => x.CollectorCount));
        }
        public int RunningCollectorCount() {
            return base.DoRemoteFunction<int>(GetMemberName((ref ActivatorScope x) => x.RunningCollectorCount));
        }

        public string[] GetRunningCollectorsIDs() {
            return base.DoRemoteFunction<string[]>(GetMemberName((ref ActivatorScope x) => x.GetRunningCollectorsIDs));
        }

        public System.Threading.Tasks.Task<string> GetSentinelConfigLink ( string sentinelUniqueId ) {
            return base.DoRemoteFunctionAsync<string> ( GetMemberName ( (ref ActivatorScope x) => x.GetSentinelConfigLink ), sentinelUniqueId );
        }

        public System.Threading.Tasks.Task<string> GetAutoSentinelConfigLink () {
            return base.DoRemoteFunctionAsync<string> ( GetMemberName ( (ref ActivatorScope x) => x.GetAutoSentinelConfigLink ) );
        }

        public System.Threading.Tasks.Task<string> SendSentinelAutoConfigLink ( string destinationEmail ) {
            return base.DoRemoteFunctionAsync<string> ( GetMemberName ( (ref ActivatorScope x) => x.SendSentinelAutoConfigLink ), destinationEmail );
        }

        /// <summary>
        /// // Creates a progress module on the app and gets the ability to create progress modules for multisentinel functions
        /// </summary>
        public Seldevel.Model.IProgressInfo CreateProgressInfo() {
            // The returned progress proxy is given this scope's transport before it is handed
            // back, so it can use the same connection for its own calls.
            var progressInfoProxy = base.DoRemoteFunction<Seldevel.Model.ProgressInfoProxy>(GetMemberName((ref ActivatorScope x) => x.CreateProgressInfo));
            progressInfoProxy.SetTransport(base.Transport);
            return progressInfoProxy;
        }
        /// <summary>
        /// Sends the raw file bytes together with the loader ID, sample limit, import flag, new
        /// session ID and description, and awaits the remote string.
        /// </summary>
        public async System.Threading.Tasks.Task<string> LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newSessionID, string targetDescription) {
            return await base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.LoadPP2), fileBytes, loaderID, numOfSamples, importToDB, newSessionID, targetDescription);
        }
        /// <summary>
        /// Calls the remote SavePP2 member with default(DateTime), which is DateTime.MinValue, for
        /// both the start and end times; the other arguments match SavePP2.
        /// </summary>
        public System.Threading.Tasks.Task<byte[]> OpenStub ( string collectorID, int maxSampleCount, Seldevel.Licensing.ILicense license ) {
            return base.DoRemoteFunctionAsync<byte[]> ( GetMemberName ( (ref ActivatorScope x) => x.SavePP2 ), collectorID, default(DateTime), default(DateTime), maxSampleCount, license );
        }
        public System.Threading.Tasks.Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, Seldevel.Licensing.ILicense license) {
            return base.DoRemoteFunctionAsync<byte[]>(GetMemberName((ref ActivatorScope x) => x.SavePP2), collectorID, startTime, endTime, maxSampleCount, license);
        }
        public void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", ActionResolver focusRange = null) {
            throw new InvalidOperationException();
        }
        public void LoadSolution(int solutionID) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.LoadSolution), solutionID);
        }
        public Seldevel.Settings.IMetaStuff GetSettingMetaUI(string metaUIType) {
            return base.DoRemoteFunction<Seldevel.Settings.IMetaStuff>(GetMemberName((ref ActivatorScope x) => x.GetSettingMetaUI), metaUIType);
        }
        public void SaveMetaSettings(MetaUI.MetaSettings settings) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.SaveMetaSettings), settings);
        }
        public Seldevel.Settings.IBaseConfiguration[] GetConfigurations() {
            return base.DoRemoteFunction<Seldevel.Settings.IBaseConfiguration[]>(GetMemberName((ref ActivatorScope x) => x.GetConfigurations));
        }
        public System.Threading.Tasks.Task<IEnumerable<Seldevel.Controller.ClientSentinelInfo>> GetSentinels() {
            return base.DoRemoteFunctionAsync<IEnumerable<Seldevel.Controller.ClientSentinelInfo>>(GetMemberName((ref ActivatorScope x) => x.GetSentinels));
        }
        public System.Threading.Tasks.Task<Seldevel.Controller.ClientSentinelInfo> CreateSentinel(string sentinelName) {
            return base.DoRemoteFunctionAsync<Seldevel.Controller.ClientSentinelInfo>(GetMemberName((ref ActivatorScope x) => x.CreateSentinel), sentinelName);
        }
        public System.Threading.Tasks.Task DeleteSentinel(string sentinelUniqueID) {
            return base.DoRemoteFunctionAsync(GetMemberName((ref ActivatorScope x) => x.DeleteSentinel), sentinelUniqueID);
        }
        public System.Threading.Tasks.Task<Seldevel.Controller.SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID) {
            return base.DoRemoteFunctionAsync<Seldevel.Controller.SentinelInfoWithSessionCounts>(GetMemberName((ref ActivatorScope x) => x.GetSentinelInfo), hubSentinelID);
        }
        public async System.Threading.Tasks.Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail) {
            return await base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.SendSentinelMagicLink), sentinelUniqueID, destinationEmail);
        }

        public System.Threading.Tasks.Task<string> TestMagnetoConfiguration(string configUrl) {
            return base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.TestMagnetoConfiguration), configUrl);
        }

        public System.Threading.Tasks.Task<string> TestSentinelConfiguration(string configUrl) {
            return base.DoRemoteFunctionAsync<string>(GetMemberName((ref ActivatorScope x) => x.TestSentinelConfiguration), configUrl);
        }

        public Seldevel.Model.ISummary GetAllTargetsSummary() {
            return base.DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName((ref ActivatorScope x) => x.GetAllTargetsSummary));
        }
        public Seldevel.Model.ISummary CreateNewSummary ( string name ) {
            return base.DoRemoteFunction<Seldevel.Model.ISummary> ( GetMemberName ( (ref ActivatorScope x) => x.CreateNewSummary ), name );
        }
        public Seldevel.Model.ISummary CreateNewSummaryAutoNamed() {
            return base.DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName((ref ActivatorScope x) => x.CreateNewSummaryAutoNamed));
        }
        public List<Seldevel.Model.ISummaryDetails> GetAllSummaryDetails() {
            return base.DoRemoteFunction<List<Seldevel.Model.ISummaryDetails>>(GetMemberName((ref ActivatorScope x) => x.GetAllSummaryDetails));
        }
        public void DeleteAllSummaries() {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.DeleteAllSummaries));
        }
        public Seldevel.Settings.IMetaStuff GetPacketTypeMeta ( string genName ) {
            return base.DoRemoteFunction<Seldevel.Settings.IMetaStuff> ( GetMemberName ( (ref ActivatorScope x) => x.GetPacketTypeMeta ), genName );
        }
        public MetaUI.MetaSettings GetNewServerConfig() {
            return base.DoRemoteFunction<MetaUI.MetaSettings>(GetMemberName((ref ActivatorScope x) => x.GetNewServerConfig));
        }
        public System.Threading.Tasks.Task<Seldevel.Model.IHostStatDef[]> GetAllHostStatDefs () {
            return base.DoRemoteFunctionAsync<Seldevel.Model.IHostStatDef[]> ( GetMemberName ( (ref ActivatorScope x) => x.GetAllHostStatDefs ) );
        }
        public Seldevel.Persistence.ISquad[] GetAllStoredSquads() {
            return base.DoRemoteFunction<Seldevel.Persistence.ISquad[]>(GetMemberName((ref ActivatorScope x) => x.GetAllStoredSquads));
        }
        public Seldevel.Persistence.ISquad GetRunningSquad() {
            return base.DoRemoteFunction<Seldevel.Persistence.ISquad>(GetMemberName((ref ActivatorScope x) => x.GetRunningSquad));
        }
        /// <summary>
        /// Returns the squad object the remote side creates from the given description; RenameSquad
        /// takes no squad ID, while RenameOtherSquad below names its target by GUID.
        /// </summary>
        public Seldevel.Persistence.ISquad StartNewSquad(string description) {
            return base.DoRemoteFunction<Seldevel.Persistence.ISquad>(GetMemberName((ref ActivatorScope x) => x.StartNewSquad), description);
        }
        public void RenameSquad(string description) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.RenameSquad), description);
        }
        public Seldevel.Controller.OpenSquadResult OpenSquad(string squadGuid) {
            return base.DoRemoteFunction<Seldevel.Controller.OpenSquadResult>(GetMemberName((ref ActivatorScope x) => x.OpenSquad), squadGuid);
        }
        public void DeleteSquad(string squadGuid) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.DeleteSquad), squadGuid);
        }
        public void RenameOtherSquad(string squadGuid, string description) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.RenameOtherSquad), squadGuid, description);
        }

        public void DeleteSummary(string summaryUniqueID) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.DeleteSummary), summaryUniqueID);
        }

        public Seldevel.Model.ISummary FindSummaryByUniqueID(string summaryUniqueID) {
            return base.DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName((ref ActivatorScope x) => x.FindSummaryByUniqueID ), summaryUniqueID);
        }

        /// <summary>
        /// The blocking flag defaults to true here and is sent as an argument with the threshold;
        /// whether the remote side waits depends on that flag, not on this method, which always
        /// uses the synchronous DoRemoteFunction.
        /// </summary>
        public void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.IncrementAdHocLoadCycles), deleteThreshold, blocking);
        }

        public Seldevel.Controller.ICollectorSessionData[] GetCollectorSessionData() {
            return base.DoRemoteFunction<Seldevel.Controller.ICollectorSessionData[]>(GetMemberName((ref ActivatorScope x) => x.GetCollectorSessionData));
        }

        /// <summary>
        /// Closes a single collector in two steps: first any locally cached proxy, then the remote
        /// collector itself.
        /// </summary>
        public void CloseCollector(string collectorID) {
            Seldevel.Controller.ICollector collector;
            lock ( collectors ) {
                // Only entries whose lookup ran to completion are considered, so Task.Result here
                // returns at once; entries still being fetched or that failed are skipped. The
                // matching proxy is found by its CollectorID, not by the dictionary key.
                collector = collectors.Values.Where ( t => t.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ).FirstOrDefault ( t => t.Task.Result.CollectorID == collectorID )?.Task.Result;
            }
            // A collector missing from the cache counts as Closed; for example, closing an ID that
            // was never fetched skips the local Close and goes straight to the remote call.
            var status = collector?.GetStatus() ?? Seldevel.Controller.CollectorStatus.Closed;
            // Close is only called for a collector that is neither Closed nor Uninitialized. The
            // returned value is discarded, so this method does not wait for the local close to
            // finish before contacting the remote side.
            if ( collector != null && status != Seldevel.Controller.CollectorStatus.Closed && status != Seldevel.Controller.CollectorStatus.Uninitialized ) {
                _ = collector.Close (false);
            }
            // The remote close is always sent, whether or not a local proxy was found or closed.
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.CloseCollector), collectorID);
        }

        /// <summary>
        /// Runs CloseCollector on a thread-pool thread and returns that task, so a caller can await
        /// the blocking remote calls.
        /// </summary>
        public System.Threading.Tasks.Task GenerateAction(string collectorID) {
            return System.Threading.Tasks.Task.Run(()=>CloseCollector(collectorID));
        }

        public void CloseDownSquad() {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.CloseDownSquad));
        }
        /// <summary>
        /// Closes every cached proxy that finished loading, then asks the remote side to close all
        /// collectors.
        /// </summary>
        public void CloseCollectors() {
            Seldevel.Controller.ICollector[] localCollectors;
            lock ( collectors ) {
                // The finished proxies are copied to an array under the lock, and GetStatus and
                // Close run afterwards outside it; Proxy_CollectorStatus takes the same lock and
                // removes entries, and changing the dictionary while it is being enumerated would
                // throw.
                localCollectors = collectors.Values.Where ( t => t.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ).Select ( t => t.Task.Result ).ToArray();
            }
            foreach ( var collector in localCollectors ) {
                // Null entries are treated as Closed and skipped; this method passes true to
                // Close, whereas CloseCollector passes false, and again the returned value is
                // discarded.
                var status = collector?.GetStatus() ?? Seldevel.Controller.CollectorStatus.Closed;
                if ( status != Seldevel.Controller.CollectorStatus.Closed && status != Seldevel.Controller.CollectorStatus.Uninitialized ) {
                    _ = collector.Close ( true );
                }
            }
            // As in CloseCollector, the remote call is made even if the cache held no proxies.
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.CloseCollectors));
        }

        public Seldevel.Model.IProgressInfo GetAggregationProcessInfo() {
            return base.DoRemoteFunction<Seldevel.Model.IProgressInfo>(GetMemberName((ref ActivatorScope x) => x.GetAggregationProcessInfo));
        }
        /// <summary>
        /// Forwards with no arguments; it does not read or change the local collectors cache, so
        /// cached proxies learn of any state change only through their own status events.
        /// </summary>
        public void PauseAllRunningCollectors() {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.PauseAllRunningCollectors));
        }
        public Seldevel.Settings.IBaseConfiguration GetConfiguration(string configID) {
            return base.DoRemoteFunction<Seldevel.Settings.IBaseConfiguration>(GetMemberName((ref ActivatorScope x) => x.GetConfiguration), configID);
        }
        public string GetDefaultConfigID() {
            return base.DoRemoteFunction<string>(GetMemberName((ref ActivatorScope x) => x.GetDefaultConfigID));
        }
        public TimeSpan GetDefaultTraceInterval() {
            return base.DoRemoteFunction<TimeSpan>(GetMemberName((ref ActivatorScope x) => x.GetDefaultTraceInterval));
        }

        /// <summary>
        /// Sends the summary ID, collector ID and host ID in that order to the remote member of the
        /// same name; nothing is checked locally first.
        /// </summary>
        public void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID) {
            base.DoRemoteFunction(GetMemberName((ref ActivatorScope x) => x.AddHostToSummary), summaryUniqueID, collectorID, hostID);
        }
        public string GetServerVersion() {
            return base.DoRemoteFunction<string>(GetMemberName((ref ActivatorScope x) => x.GetServerVersion));
        }
        public string[] GetDatabaseIntegrity() {
            return base.DoRemoteFunction<string[]>(GetMemberName((ref ActivatorScope x) => x.GetDatabaseIntegrity));
        }

        /// <summary>
        /// Like the other parameterless calls, this blocks until the remote side returns the
        /// exception bundle.
        /// </summary>
        public Seldevel.ExceptionManagement.ExceptionBundle CreateSupportTicketExceptionBundle() {
            return base.DoRemoteFunction<Seldevel.ExceptionManagement.ExceptionBundle>(GetMemberName((ref ActivatorScope x) => x.CreateSupportTicketExceptionBundle));
        }
        #endregion
    }
}
