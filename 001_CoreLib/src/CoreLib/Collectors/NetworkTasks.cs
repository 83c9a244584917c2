/*
 * Creates, restores, tracks, saves and closes trace collectors (FunctionFactory) in Local, Magneto
 * and Sentinel modes, and answers settings and stored-session queries. Live collectors sit in two
 * concurrent maps keyed by collector ID: Sentinel collectors in uri and all other modes in
 * Collectors, and EnableServer checks Collectors before uri. New traces go through the private
 * CreateNewTrace, which deletes any stored session with the reused session ID, builds and wires
 * the collector in CreateCollector, attaches a persisted session when persistence is initialized,
 * optionally starts the collector and saves its state. Collectors report status changes back
 * through QuoteAssistant, which drops closed ones from their map and squad and resaves every other
 * change. Settings come from SettingStorage, and stored sessions and squads come from driveEvents.
 */
using Remoting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel;
using Seldevel.ExceptionManagement;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib
{
    public partial class EmulatorOptions : RemotableService, IPingServer, IDisposable
    {
        /// <summary>
        /// Updates the config that is used for obtaining the magneto hub url.
        /// </summary>
        public void UseMagHubConfigUrl(string urlConfig, bool selfConfig)
        {
            // Errors from storing the URL, refreshing hub clients or raising the event are handed
            // to CleanXmlFile and not rethrown, so callers never see them; with no CleanXmlFile
            // subscribers the exception is simply dropped.
            try
            {
                SettingStorage.UseMagHubConfigUrl(urlConfig);
                // The hub clients are refreshed only after the new URL is stored, so they read the
                // updated config; the event then tells listeners whether the change came from the
                // Magneto side itself.
                this.ReplaceControl.UpdateMagHubClients(true);
                MagHubProtocolConfigured?.Invoke(new MaghubProtocolConfiguredArgs()
                {
                    SelfConfiguredMagneto = selfConfig
                });
            }
            catch (Exception ex)
            {
                CleanXmlFile?.Invoke(ex);
            }
        }

        /// <summary>
        /// This function tells the client whether or not to disable the docking pane.
        /// </summary>
        public bool DisableDockingPane()
        {
            // The answer is the stored betaEnded flag as it is, so true means the pane should be
            // disabled.
            return SettingStorage.betaEnded;
        }

        /// <summary>
        /// This function creates an exception bundle for support purposes.
        /// </summary>
        /// <returns>The created exception bundle for support.</returns>
        public ExceptionBundle CreateSupportTicketExceptionBundle()
        {
            var emptySupportException = new EmptySupportException();
            try
            {
                throw emptySupportException;
            }
            catch
            {
            }

            // Subscribers of SetExceptionBundleSystemStates get the bundle before it is returned,
            // so any system state they attach is included in what the caller receives.
            var bundle = new ExceptionBundle(new EmptySupportException());
            SetExceptionBundleSystemStates?.Invoke(bundle);
            return bundle;
        }

        private void OnSessionPersisted(string sessionID)
        {
            // Both persistence callbacks are turned into SessionPersistenceUpdated events,
            // differing only in the update type they pass.
            RequestDeletionFlag(sessionID, SessionPersistenceUpdateType.NewSessionPersisted);
        }

        private void OnSessionDeleted(string sessionID)
        {
            RequestDeletionFlag(sessionID, SessionPersistenceUpdateType.SessionDeleted);
        }

        private void CloseCollectors(List<string> collectorIDs)
        {
            // IDs that resolve to nothing, or to something that is not a FunctionFactory, are
            // skipped by the null-conditional call; the result of Close is ignored.
            foreach (var collectorID in collectorIDs)
            {
                var collector = GetCollectorByID(collectorID) as FunctionFactory;
                var result = collector?.Close(false);
            }
        }

        private void RequestDeletionFlag(string deletedSessionID,
            SessionPersistenceUpdateType updateType)
        {
            // Copying the event delegate to a local before the null check means a handler removed
            // on another thread between the check and the call cannot lead to a null invocation.
            var traceSessionBroadcaster = this.SessionPersistenceUpdated;
            if (traceSessionBroadcaster == null)
                return;

            traceSessionBroadcaster(new SessionPersistenceUpdateArgs()
            {
                UpdateType = updateType,
                SessionID = deletedSessionID
            });
        }

        public string GetCustomDataFolder()
        {
            return SettingStorage.GetServerSettings().DatabaseFolder;
        }

        public IBaseConfiguration GetConfiguration(string configID)
        {
            // An empty ID is replaced by PageInfo.pageHtml, the same ID OnSettingsUpdated uses to
            // read the default configuration; a null ID is not replaced, because string.Compare
            // orders null before the empty string and returns nonzero.
            if (string.Compare(configID, string.Empty, StringComparison.OrdinalIgnoreCase) == 0)
            {
                configID = PageInfo.pageHtml;
            }
            var serverConfig = SettingStorage.GetServerConfiguration(configID);

            // An unknown ID gives null from storage, and null is what the caller receives.
            if (serverConfig != null)
            {
                return serverConfig;
            }

            return null;
        }

        public string GetDefaultConfigID()
        {
            return DefaultConfigurationID;
        }

        public TimeSpan GetDefaultTraceInterval()
        {
            return DefaultTraceInterval;
        }

        private FunctionFactory CreateCollector(CollectorMode mode,
            string sessionID = null, long hubSessionID = 0, string magnetoID = null, string sentinelID = null, long hubSentinelID = 0)
        {
            // Every collector starts with the service's default trace interval and configuration;
            // CreateNewTrace and GetCollectorForExistingSession override these afterwards where
            // the caller supplied values.
            FunctionFactory collector = new FunctionFactory(this, SaveSolution, base.Transport, mode, sessionID, hubSessionID);
            collector.TraceInterval = DefaultTraceInterval;
            collector.SetConfiguration(DefaultConfigurationID);
            // These handlers feed collector events back into this service; OpenStore in particular
            // routes status changes to QuoteAssistant, which removes closed collectors from the
            // map chosen below.
            collector.OpenStore += new Action<ICollectorStatusEventArgs, FunctionFactory>(this.QuoteAssistant);
            collector.TraceHopEvent += new EmulatorLoader(this.JoinDisk);
            collector.ClearMenuItem += new DialogScope(this.RemoveAspect);
            collector.ReplaceControl += new TextFileToken(this.Allocate);
            collector.DeleteCommand += new DatabaseService(this.AllocateImage);
            collector.JoinToolbox += new Action<Exception>(this.InsertEmulator);
            collector.ConfigurationChanged += new AssistantDictionary(this.OnConfigurationChanged);
            collector.TraceIntervalChanged += new ClientConverter(this.OnTraceIntervalChanged);
            // The Sentinel/other split here decides which map every later lookup, removal and
            // close must search; this is why EnableServer, CheckNetwork and
            // GetCollectorForExistingSession consult both.
            if (mode == CollectorMode.Sentinel)
            {
                // The TryAdd result is ignored, so if the collector ID is already present the
                // existing entry stays and the new collector is not registered.
                var _ = this.uri.TryAdd(collector.CollectorID, collector);
            }
            else
            {
                Collectors.TryAdd(collector.CollectorID, collector);
            }

            if (mode == CollectorMode.Magneto)
            {
                collector.Entities.Routes.Initialize(-1);
            }
            else
            {
                collector.Entities.Routes.Initialize(0);
            }

            // ReplaceVector subscribers are told about the collector before its role IDs are set
            // below.
            ReplaceVector?.Invoke(collector);

            // Magneto collectors need both sentinelID and magnetoID, Sentinel collectors need only
            // sentinelID, and Local collectors need neither; each role is then set up by
            // ReplaceControl after the hub IDs are copied onto the collector.
            if (mode == CollectorMode.Magneto)
            {
                if (string.IsNullOrEmpty(sentinelID))
                {
                    throw new Exception(MenuItemInfo.JoinDisk(67335));
                }
                else if (string.IsNullOrEmpty(magnetoID))
                {
                    throw new Exception(MenuItemInfo.JoinDisk(67460));
                }
                else
                {
                    collector.SentinelID = sentinelID;
                    collector.HubSentinelID = hubSentinelID;
                    collector.MagnetoID = magnetoID;
                    ReplaceControl.SetupCollectorAsMagneto(collector);
                }
            }
            else if (mode == CollectorMode.Sentinel)
            {
                if (string.IsNullOrEmpty(sentinelID))
                {
                    throw new Exception(MenuItemInfo.JoinDisk(67583));
                }
                else
                {
                    collector.SentinelID = sentinelID;
                    collector.HubSentinelID = hubSentinelID;

                    ReplaceControl.SetupCollectorAsSentinel(collector);
                }
            }

            return collector;
        }

        private void OnConfigurationChanged(IConfigurationChangedArgs args)
        {
            // Unknown collector IDs are ignored; a known collector has its session resaved so the
            // new configuration is persisted.
            var collector = EnableServer(args.CollectorID);

            if (collector != null)
                SaveCollectorSession(collector);
        }

        private void OnTraceIntervalChanged(ITraceIntervalChangedArgs args)
        {
            // Same as OnConfigurationChanged: the new trace interval reaches storage through
            // SaveCollectorSession, which stores it in whole milliseconds.
            var collector = EnableServer(args.CollectorID);

            if (collector != null)
                SaveCollectorSession(collector);
        }

        public bool HasAnyCollectors()
        {
            // If Collectors is null the lifted comparison null > 0 is false, so the method returns
            // false and does not throw.
            return this.Collectors?.Count > 0;
        }

        public void ThrowTextException()
        {
            try
            {
                throw new Exception(MenuItemInfo.JoinDisk(67710));
            }
            catch (Exception ex)
            {
                CleanXmlFile(ex);
            }
        }

        public int CollectorCount()
        {
            return Collectors?.Count ?? 0;
        }

        public int RunningCollectorCount()
        {
            // Only collectors in the Running state are counted, and only those in Collectors;
            // Sentinel collectors held in uri are never included.
            return Collectors?.Count(kvp => kvp.Value.Status == CollectorStatus.Running) ?? 0;
        }

        private void SaveCollectorSession(FunctionFactory collector)
        {
            // Non-Sentinel collectors are saved only after squad exists, and their record uses
            // squad's DbID; Sentinel collectors always use otherSquad's DbID.
            if (collector.ass != CollectorMode.Sentinel && this.squad == null)
                return;

            int dbID = collector.ass == CollectorMode.Sentinel ?
                this.otherSquad.DbID : this.squad.DbID;
            // The interval is stored in whole milliseconds, so 1.5 s becomes 1500; RunningState is
            // 1 for Running, 2 for AdminPaused and 0 for any other status. A null configuration ID
            // falls back to the text of Guid.Empty.
            var collectorModel = new SquadSession()
            {
                ConfigID = collector.ConfigurationID ?? Guid.Empty.ToString(),
                TraceInterval = (int)collector.GetTraceInterval().TotalMilliseconds,
                SquadDbID = dbID,
                SessionID = collector.SessionID,
                RunningState = collector.Status == CollectorStatus.Running ? 1 : 0,
            };

            if (collector.Status == CollectorStatus.AdminPaused)
            {
                collectorModel.RunningState = 2;
            }
            driveEvents.SquadStorage.SelectDockingPane(collectorModel);
        }

        public ICollector GetCollectorByID(string collectorID)
        {
            // A null ID returns null straight away and is not passed on to the map lookup in
            // EnableServer.
            if (collectorID != null)
            {
                return this.EnableServer(collectorID);
            }
            return null;
        }

        public Task<ICollector> GetCollectorByIDAsync(string collectorID)
        {
            // The work is synchronous; the task is already completed when it is returned.
            return Task.FromResult<ICollector>(this.GetCollectorByID(collectorID));
        }

        public string GetCollectorIDBySessionID(string sessionID)
        {
            // EditToolbar searches only Collectors, so a session that belongs to a Sentinel
            // collector yields null here.
            return this.EditToolbar(sessionID)?.CollectorID;
        }

        public FunctionFactory OpenPlugin(string sessionID)
        {
            return this.EditToolbar(sessionID);
        }

        public async Task<string> CreateNewTraceOnSentinel(string targetDescription,
            string configID,
            TimeSpan traceInterval,
            long sentinelID,
            bool waitForFirstTrace)
        {
            // A Magneto client is required; without one the call throws before any message is
            // sent.
            var client = ReplaceControl?.MagnetoClient ?? throw new Exception(MenuItemInfo.JoinDisk(113001));
            var sentinel = (await client.GetSentinelInfo(sentinelID)).Item3;
            // The fresh request GUID is echoed back by the Sentinel in OnSessionRequested, and the
            // filter below accepts only a reply carrying it, so answers to other concurrent
            // requests are not taken for this one. The wait is bound to a 10-second cancellation
            // token.
            var requestGuid = Guid.NewGuid().ToString();
            var created = await client.SendMessageWithExpectedResponse<CreateNewSessionResultMessage>(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token, new CreateNewSessionMessage
            {
                SentinelID = sentinelID,
                MagnetoUniqueID = client.MagnetoUniqueID,
                RequestGuid = requestGuid,
                TargetDescription = targetDescription,
                ConfigID = configID,
                TraceInterval = (uint)traceInterval.TotalMilliseconds
            }, m => m.RequestGuid == requestGuid);
            // The local Magneto collector mirrors the remote session: the hub session ID and
            // target IP come from the reply, the sentinel's unique ID comes from GetSentinelInfo,
            // and it is started at once. IPAddress.Parse throws FormatException if the reply's
            // TargetIP is not a valid address.
            return this.CreateNewTrace(targetDescription, IPAddress.Parse(created.TargetIP), null, configID,
                traceInterval, null, created.SessionID, CollectorMode.Magneto, client.MagnetoUniqueID, sentinel.UniqueID, sentinelID, true).CollectorID;
        }

        /// <summary> Sentinel side: a controller's new session runs here, kept in this agent's squad; the answer carries the hub's session ID back. </summary>
        private void OnSessionRequested(CreateNewSessionMessage request)
        {
            // Any failure, including a target that resolves to no address (First throws), is
            // passed to CleanXmlFile, and then no result message is posted back to the requester.
            try
            {
                var client = ReplaceControl.SentinelClient;
                // otherSquad is created once, on the first request, described by this client's
                // SentinelUniqueID, and stored; later requests reuse it, and Sentinel session
                // records use its DbID.
                if (this.otherSquad == null)
                {
                    this.otherSquad = new Squad { Guid = Guid.NewGuid(), CreatedTimestamp = DateTime.UtcNow, Description = client.SentinelUniqueID, IsCurrentlyRunning = true };
                    this.driveEvents.SquadStorage.Allocate(this.otherSquad);
                }
                var targetIP = DnsResolver.RemoveAspect(request.TargetDescription, AddressFamily.Unspecified).First();
                // The request's SessionID becomes this collector's hub session ID, and the
                // collector is not auto-started.
                this.CreateNewTrace(request.TargetDescription, targetIP, null, request.ConfigID,
                    TimeSpan.FromMilliseconds(request.TraceInterval), null, request.SessionID, CollectorMode.Sentinel, request.MagnetoUniqueID, client.SentinelUniqueID, client.SentinelID, false);
                client.PostOutboundMessage(new CreateNewSessionResultMessage { SentinelID = client.SentinelID, MagnetoUniqueID = request.MagnetoUniqueID, RequestGuid = request.RequestGuid, SessionID = request.SessionID, TargetIP = targetIP.ToString() });
            }
            catch (Exception ex)
            {
                CleanXmlFile?.Invoke(ex);
            }
        }

        public string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname,
            string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
        {
            // Local traces carry no hub session, Magneto or Sentinel IDs (0 and null).
            return this.CreateNewTrace(targetDescription, targetIP, targetHostname, configID, traceInterval,
                newSessionID, 0, CollectorMode.Local, null, null, 0, autoStart).CollectorID;
        }

        public Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname,
            string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
        {
            return Task.FromResult(this.CreateNewTrace(
                targetDescription, targetIP, targetHostname, configID, traceInterval,
                newSessionID, autoStart));
        }

        private FunctionFactory CreateNewTrace(string targetDescription,
            IPAddress targetIP,
            string targetHostname,
            string configID,
            TimeSpan traceInterval,
            string newSessionID,
            long hubSessionID,
            CollectorMode mode,
            string magnetoID,
            string sentinelID,
            long hubSentinelID,
            bool autoStart)
        {
            // Reusing a session ID first deletes the stored session with that ID, and through
            // DeleteSession closes a matching collector in Collectors, so the new collector does
            // not collide with old data; without initialized persistence this step is skipped.
            if (!string.IsNullOrEmpty(newSessionID))
            {
                if (IsPersistenceInitialized())
                {
                    string deletedSessionID = this.DeleteSession(newSessionID);
                }
            }

            FunctionFactory collector = this.CreateCollector(mode, newSessionID, hubSessionID,
                magnetoID, sentinelID, hubSentinelID);

            // A null configID keeps the default configuration applied in CreateCollector.
            if (configID != null)
            {
                collector.SetConfiguration(configID);
            }

            collector.OrderStub.OriginalTarget = targetDescription;
            // A negative interval keeps the default; LoadPP2 passes -1 ms, which keeps the
            // default.
            if (traceInterval >= TimeSpan.Zero)
            {
                collector.TraceInterval = traceInterval;
            }

            AspectProvider session = null;
            // Without initialized persistence, session stays null and the collector gets no stored
            // session or AggregateRequests.
            if (IsPersistenceInitialized())
            {
                session = this.driveEvents.UpdateOptions(collector.SessionID, targetDescription, magnetoID, sentinelID,
                    hubSessionID, hubSentinelID, mode);
                session.OriginalTarget = targetDescription;
                // Sentinel and Magneto sessions are always persisted locally; Local sessions are
                // ad hoc when StartNewSessionsAdHocMode is set, otherwise persisted locally.
                if (mode == CollectorMode.Sentinel || mode == CollectorMode.Magneto)
                {
                    session.SaveSelection(SessionPersistenceMode.PersistLocally);
                }
                else
                {
                    var persistMode = SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode ?
                        (int)SessionPersistenceMode.AdHoc : (int)SessionPersistenceMode.PersistLocally;
                    session.SaveSelection((SessionPersistenceMode)persistMode);
                }
                session.PrintOutline(
                    (DynamicDnsMode)SettingStorage.GetServerSettings().DynamicDnsSettings.UpdateMode);
                collector.AggregateRequests = this.driveEvents.AggregateSampleRequests;
            }

            collector.SelectDockingPane(session);
            collector.QuoteAssistant(targetDescription, targetIP, targetHostname);
            if (mode == CollectorMode.Sentinel || mode == CollectorMode.Magneto)
            {
                // OpenStub runs against the collector's Entities and Hosts while Entities is
                // locked, so other code that locks Entities cannot touch it meanwhile.
                lock (collector.Entities)
                {
                    var validHops = session.OpenStub(collector.Entities, collector.Hosts);
                }
            }

            if (autoStart)
            {
                collector.Start();
            }
            // Saving after the optional start means RunningState is stored as 1 when the collector
            // was started.
            this.SaveCollectorSession(collector);
            if (mode != CollectorMode.Sentinel)
            {
                // Sentinel collectors are never registered with fileInvoker; other modes are
                // registered with code 0.
                this.fileInvoker?.OrderStub(collector, collector.GenerateAction, 0);
            }

            return collector;
        }

        public string LoadSession(string sessionID)
        {
            // Null is returned when no collector exists or can be rebuilt for the session.
            return this.GetCollectorForExistingSession(sessionID, true)?.CollectorID;
        }

        private FunctionFactory GetCollectorForExistingSession(string sessionID, bool databaseContentIsNull = true)
        {
            // Persistence must be initialized; otherwise this throws before any lookup.
            if (!IsPersistenceInitialized())
            {
                throw new Exception(MenuItemInfo.JoinDisk(67767));
            }
            // A live collector in either map whose SessionID matches case-insensitively is
            // returned as it is, and nothing is reloaded.
            var collectors = Collectors.Concat(this.uri);
            foreach (var item in collectors)
            {
                if (string.Compare(item.Value.SessionID, sessionID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return item.Value;
                }
            }

            AspectProvider sessionModel = this.driveEvents.ClearMenuItem(sessionID, false);
            if (sessionModel != null)
            {
                // A stored session is not rebuilt when EditorHelper.JoinDisk matches its
                // SentinelID against this client's SentinelUniqueID (Sentinel sessions) or its
                // MagnetoID against this client's MagnetoUniqueID (Magneto sessions); null is
                // returned instead.
                if (sessionModel.CollectorMode == CollectorMode.Sentinel
                    && EditorHelper.JoinDisk(
                        sessionModel.SentinelID, this.ReplaceControl?.SentinelClient?.SentinelUniqueID))
                {
                    return null;
                }
                if (sessionModel.CollectorMode == CollectorMode.Magneto
                    && EditorHelper.JoinDisk(
                        sessionModel.MagnetoID, this.ReplaceControl?.MagnetoClient?.MagnetoUniqueID))
                {
                    return null;
                }
                FunctionFactory collector = this.CreateCollector(sessionModel.CollectorMode, sessionModel.SessionID,
                    sessionModel.HubSessionID, sessionModel.MagnetoID, sessionModel.SentinelID,
                    sessionModel.HubSentinelID);
                collector.AggregateRequests = this.driveEvents.AggregateSampleRequests;
                collector.RebuildBuilder(sessionModel);
                // With databaseContentIsNull false the rebuilt collector is not resaved, so its
                // stored record stays as loaded.
                if (databaseContentIsNull)
                {
                    SaveCollectorSession(collector);
                }

                // The sample request is looked up by the restored collector's DbID; when its
                // JoinDisk flag is set its settings are applied to the collector, otherwise
                // FreePlugin runs only when awv is set.
                QueueDictionary collectorSample = this.driveEvents.AggregateSampleRequests.Allocate(collector.OrderStub.DbID);
                if (collectorSample.JoinDisk)
                {
                    collector.HideOptions(collectorSample);
                }
                else if (this.awv)
                {
                    FreePlugin(collector);
                }

                // As in CreateNewTrace, only non-Sentinel collectors are registered with
                // fileInvoker, with code 0.
                if (sessionModel.CollectorMode != CollectorMode.Sentinel)
                {
                    this.fileInvoker?.OrderStub(collector, collector.GenerateAction, 0);
                }

                return collector;
            }
            return null;
        }

        public void QuoteAssistant(ICollectorStatusEventArgs args, FunctionFactory collector)
        {
            // On Closed the collector leaves its map and its session is detached from the matching
            // squad by ViewBookmark; for non-Sentinel collectors this happens only when the
            // removal succeeded and squad exists, so a repeated Closed notice does nothing more.
            if (args.NewStatus == CollectorStatus.Closed)
            {
                if (collector.ass != CollectorMode.Sentinel)
                {
                    if (Collectors.TryRemove(args.CollectorID, out FunctionFactory _))
                    {
                        if (this.squad != null)
                        {
                            this.driveEvents.SquadStorage.ViewBookmark(collector.SessionID, this.squad.DbID);
                        }
                    }
                }
                else
                {
                    // For Sentinel collectors the removal result is ignored and the session is
                    // detached from otherSquad every time.
                    var _ = this.uri.TryRemove(args.CollectorID, out FunctionFactory _);
                    this.driveEvents.SquadStorage.ViewBookmark(collector.SessionID, this.otherSquad.DbID);
                }
            }
            else
            {
                // Every status other than Closed is persisted again, which keeps RunningState in
                // storage in step with the collector.
                this.SaveCollectorSession(collector);
            }

            // Status changes are forwarded to CollectionStatusEvent only for non-Sentinel
            // collectors.
            if (collector.ass != CollectorMode.Sentinel)
            {
                this.CollectionStatusEvent?.Invoke(args);
            }
        }

        public async Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, ILicense license)
        {
            // The export window, sample limit and license are handed to the collector's
            // WaitForPP2Async, and its bytes are returned as they are.
            return await this.EnableServer(collectorID).WaitForPP2Async(
                PP2DateObfuscationMode.Permanent, startTime, endTime, maxSampleCount, license);
        }

        public void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", ActionResolver focusRange = null)
        {
            // The default date format "u" is the .NET universal sortable format, for example
            // 2000-01-31 13:45:00Z.
            this.EnableServer(collectorID).ChangeOptions(csvDataStream, wideFormat, dateFormat, focusRange);
        }

        public IProgressInfo CreateProgressInfo()
        {
            // The progress info is kept under its LoaderID until its operations complete or its
            // cancel token fires, whichever comes first; LoadPP2 looks it up by that ID, so it has
            // to be created first.
            var progressInfo = new ProgressInfo(base.Transport);
            this.progressInfos.Add(progressInfo.LoaderID, progressInfo);

            progressInfo.CurrentOperationsCompleted += () =>
            {
                this.progressInfos.Remove(progressInfo.LoaderID);
            };
            var token = progressInfo.CancelTokenSource.Token.Register(() =>
            {
                this.progressInfos.Remove(progressInfo.LoaderID);
            });

            return progressInfo;
        }

        public ProgressInfo RebuildBuilder(string loaderID)
        {
            // An unregistered loader ID yields null.
            this.progressInfos.TryGetValue(loaderID, out ProgressInfo progressInfo);
            return progressInfo;
        }

        public async Task<string> LoadPP2(byte[] fileBytes, string loaderID,
            int numOfSamples, bool importToDB, string newSessionID, string targetDescription)
        {
            string sessionID = null;

            // The loader ID has to be registered through CreateProgressInfo and not yet removed by
            // completion or cancellation.
            var progressInfo = this.progressInfos[loaderID];
            // A validation key from functionManager is used only when ComponentEventArgs.JoinDisk
            // accepts the effective mode; otherwise the key is empty.
            var pp2Importer = new PP2FileImporter(this.driveEvents) { ValidationKey = ComponentEventArgs.JoinDisk(this.EffectiveMode()) ? this.functionManager?.Allocate : string.Empty };
            var collectorAssociatedWithSession = importToDB;
            // The importer calls back with the loaded session's data, and the callback builds and
            // returns the collector for it.
            await pp2Importer.LoadPP2File(fileBytes, numOfSamples, importToDB, newSessionID, targetDescription,
                (newSession, samplesToSave, emuConfigJson, targetDescriptionStr, targetIPStr, targetHostnameStr, ipHash, traceInterval, mode, hubSessionID, hubSessionCollectorID, scheduleSettings, isSessionLoadedFromPP2) =>
                {
                    FunctionFactory collector;
                    // With persistence initialized, a Sentinel session gets a collector built
                    // directly with a fresh AssemblyStack session and is announced through
                    // QuoteAssistant, which saves it; sessionID is not set in this branch, so
                    // LoadPP2 then returns null.
                    if (mode == CollectorMode.Sentinel && IsPersistenceInitialized())
                    {
                        collector = this.CreateCollector(mode,
                            newSession.SessionID, hubSessionCollectorID, null, null, hubSessionCollectorID);

                        collector.AggregateRequests = this.driveEvents.AggregateSampleRequests;
                        var session = new AssemblyStack();
                        session.OpenStub(collector.Entities, collector.Hosts);
                        session.OriginalTarget = targetDescriptionStr;
                        session.SaveSelection(SessionPersistenceMode.PersistLocally);

                        collector.SelectDockingPane(session);
                        var statusArgs = PacketAttribute.CreateCollectorSatusEventArg(collector, false);
                        this.QuoteAssistant(statusArgs, collector);
                    }
                    else
                    {
                        // Other sessions are created through CreateNewTrace with a -1 ms interval,
                        // which keeps the default, and are not started; the ID recorded and
                        // returned by LoadPP2 is the collector ID.
                        collector = (FunctionFactory)this.CreateNewTrace(targetDescriptionStr, IPAddress.Parse(targetIPStr),
                        targetHostnameStr, null, TimeSpan.FromMilliseconds(-1), newSession.SessionID, ipHash, mode, emuConfigJson, null, 0, false)
                        .SetProgressInfo(progressInfo);

                        sessionID = collector.CollectorID;
                        // The imported collector is marked Paused, and any imported samples are
                        // added to its sample sets.
                        collector.Status = CollectorStatus.Paused;
                        if (samplesToSave.Any())
                        {
                            collector.Entities.SampleSets.ShowPciture(samplesToSave);
                        }
                        // When network collection finishes, the collector's status goes through
                        // QuoteAssistant like any other status change.
                        collector.NetworkCollectionFinished += (isPartialData) =>
                        {
                            this.QuoteAssistant(isPartialData, collector);
                        };
                    }

                    collector.HideOptions(scheduleSettings);

                    if (mode != CollectorMode.Sentinel)
                    {
                        // Imported non-Sentinel collectors are registered with the
                        // CollectorEventDispatcher.Solution code, unlike the 0 used for new or
                        // restored traces.
                        this.fileInvoker?.OrderStub(collector, collector.GenerateAction, (int)CollectorEventDispatcher.Solution);
                    }
                    return collector;
                }
                );

            return sessionID;
        }

        private bool OnPingResult(uint lastPingRoundTripTimeInMs, bool isTimedOut)
        {
            // Both inputs are ignored and the result is always true.
            return true;
        }

        /// <summary>
        /// Only Collectors is searched, comparing each UpdateFunction() value case-insensitively
        /// with sessionID; the first match wins.
        /// </summary>
        public FunctionFactory EditToolbar(string sessionID)
        {
            foreach (var kvp in Collectors)
            {
                if (string.Compare(kvp.Value.UpdateFunction(), sessionID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return kvp.Value;
                }
            }

            return null;
        }

        public FunctionFactory EnableServer(string collectorID)
        {
            // Collectors is tried before uri, so if an ID were in both maps the non-Sentinel
            // collector would be returned.
            Collectors.TryGetValue(collectorID, out var collector);
            if (collector == null)
            {
                this.uri.TryGetValue(collectorID, out collector);
            }
            return collector;
        }

        public bool ContainsCollectorKey(string collectorID)
        {
            return Collectors.ContainsKey(collectorID);
        }

        protected void CheckNetwork(string collectorID, bool needsToReleaseCollector = false)
        {
            // Close is requested on whichever map holds the ID, and its result is ignored; an
            // unknown ID throws only when needsToReleaseCollector is true.
            if (Collectors.ContainsKey(collectorID))
            {
                var _ = Collectors[collectorID].Close(false);
            }
            else if (this.uri.ContainsKey(collectorID))
            {
                var _ = this.uri[collectorID].Close(false);
            }
            else if (needsToReleaseCollector)
            {
                throw new Exception(MenuItemInfo.JoinDisk(67892));
            }
        }

        public long GetSampleCountForSession(string sessionID)
        {
            var count = this.driveEvents.GenerateAction(sessionID);
            return count;
        }

        public ISessionSnapshot[] GetAllStoredSessions()
        {
            return this.GetStoredSessions();
        }

        public Task<ISessionSnapshot[]> GetAllStoredSessionsAsync()
        {
            return Task.FromResult<ISessionSnapshot[]>(GetAllStoredSessions());
        }

        private ISessionSnapshot[] GetStoredSessions()
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(MenuItemInfo.JoinDisk(67939));
            }
            ISessionSnapshot[] sessions = this.driveEvents.LoadSolution();
            // Keys are UpdateFunction() values from both maps; ToDictionary compares them
            // case-sensitively and throws ArgumentException if two collectors share a value.
            var collectors = Collectors.Values.ToList().Concat(this.uri.Values.ToList())
                .ToDictionary(o => o.UpdateFunction(), o => o);
            foreach (var session in sessions)
            {
                // Example: a stored session whose collector is Running becomes Active, and a
                // Paused one becomes Pause; with no collector, or any other status, an AdHoc
                // session becomes WillDelete and any other session becomes Archived.
                var state = SessionState.Unknown;
                if (collectors.ContainsKey(session.SessionID))
                {
                    var collector = collectors[session.SessionID];
                    if (collector.Status == CollectorStatus.Running)
                    {
                        state = SessionState.Active;
                    }
                    else if (collector.Status == CollectorStatus.Paused)
                    {
                        state = SessionState.Pause;
                    }
                }

                if (state == SessionState.Unknown)
                {
                    state = session.PersistenceMode == SessionPersistenceMode.AdHoc ? SessionState.WillDelete : SessionState.Archived;
                }
                //else silently leave state as it is known already (Active or Paused)

                session.State = state;
            }
            return sessions;
        }

        public bool HasStoredSessions()
        {
            return this.driveEvents.OpenStub();
        }

        /// <summary>
        /// Flags ad-hoc files for deletion according to the given threshold,
        /// either right away or on a background task.
        /// </summary>
        /// <param name="deleteThreshold">The threshold used to flag old files for deletion</param>
        public void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(MenuItemInfo.JoinDisk(67939));
            }
            // In non-blocking mode the work runs on the thread pool and the task is not awaited,
            // so exceptions there never reach the caller.
            if (blocking)
            {
                this.driveEvents.DeleteCommand(deleteThreshold);
            }
            else
            {
                Task t = Task.Run(() =>
                {
                    this.driveEvents.DeleteCommand(deleteThreshold);
                });
            }
        }

        public void ExitResource()
        {
            SaveSolution.JoinToolbox();
        }

        /// <summary>
        /// Every collector in Collectors that is not Closed is returned, including paused ones;
        /// Sentinel collectors are not included.
        /// </summary>
        public ICollector[] SplitAspect()
        {
            var running = new List<ICollector>();

            foreach (var kvp in this.Collectors)
            {
                var collector = kvp.Value;
                if (collector.Status != CollectorStatus.Closed)
                    running.Add(collector);
            }

            return running.ToArray();
        }

        public void PauseAllRunningCollectors()
        {
            // Pausing works on a snapshot list, so collectors added or removed meanwhile do not
            // affect this loop.
            var collectors = Collectors.Values.ToList();

            foreach (var collector in collectors)
            {
                if (collector?.Status == CollectorStatus.Running)
                {
                    var result = collector.Pause();
                }
            }
        }

        public string[] GetRunningCollectorsIDs()
        {
            // Only Running collectors from Collectors are included, in the map's enumeration
            // order.
            return this.Collectors.Values.Where(coll => coll.Status == CollectorStatus.Running).Select(coll => coll.CollectorID).ToArray();
        }

        public Task<string> DeleteSessionAsync(string sessionID)
        {
            return Task.FromResult(this.DeleteSession(sessionID));
        }

        public string DeleteSession(string sessionID)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(MenuItemInfo.JoinDisk(68050));
            }
            // The match uses ==, which is case-sensitive, and looks only at Collectors; a matching
            // collector is closed before its stored session is deleted.
            var session = this.Collectors.Values.FirstOrDefault(c => c.UpdateFunction() == sessionID);
            if (session != null)
            {
                CheckNetwork(session.CollectorID, false);
            }
            // The result of driveEvents.SaveSolution for this session ID is returned as the
            // deleted session's result.
            return this.driveEvents.SaveSolution(sessionID);
        }

        /// <summary>
        /// Gets the IMetaStuff for the meta UI type parameter.
        /// </summary>
        public IMetaStuff GetSettingMetaUI(string metaUIType)
        {
            // Without SettingStorage there is nothing to read, so null is returned.
            if (this.SettingStorage != null)
            {
                return this.SettingStorage.GetServerMetaStuff(metaUIType);
            }
            return null;
        }

        public void SaveMetaSettings(MetaUI.MetaSettings settings)
        {
            // The settings are copied onto the current server settings and written back, so fields
            // the MetaSettings object does not touch keep their stored values.
            var newSettings = SettingStorage.GetServerSettings();
            settings.Save(newSettings);
            SettingStorage.SaveServerSettings(newSettings);
            OnSettingsUpdated();
        }

        private void OnSettingsUpdated()
        {
            // The defaults are reread from the PageInfo.pageHtml configuration, so new collectors
            // get the changed default ID and interval; existing collectors only have their own
            // configuration ID reapplied, which keeps their current trace interval.
            var defaultConfig = SettingStorage.GetServerConfiguration(PageInfo.pageHtml);
            this.DefaultConfigurationID = defaultConfig.ID;
            this.DefaultTraceInterval = defaultConfig.Engine.TraceInterval;
            foreach (var kvp in Collectors)
            {
                kvp.Value.SetConfiguration(kvp.Value.ConfigurationID);
            }

            if (SettingsChangedEvent != null)
            {
                var args = new SettingsChangedEventArgs();
                SettingsChangedEvent(args);
            }
            // Hub clients are refreshed last, after listeners have heard of the settings change.
            ReplaceControl.UpdateMagHubClients(true);
        }

        public IBaseConfiguration[] GetConfigurations()
        {
            return SettingStorage.GetServerConfigurations();
        }
    }
}
