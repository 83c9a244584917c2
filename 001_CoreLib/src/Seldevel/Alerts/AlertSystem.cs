using CoreLib;
using MagHubClient;
using MagHubShared;
using Newtonsoft.Json;
using Remoting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using Utils;

namespace Seldevel.Alerts
{
    /// <summary>
    /// Server-side registry of alert condition and action types. It also holds the alert,
    /// condition, action and binding configs, and tracks which alert instances are running on which
    /// collector and host.
    /// </summary>
    public class AlertSystem : RemotableService, IAlertSystem
    {
        public event ActionService ClientAlertActionFired;
        public event SolutionManager ClientAlertActionTested;

        public int GetAlertConfigCount()
        {
            return ReadConfigsLocked(config => config.AlertConfigs.Count);
        }

        /// <summary>
        /// Runs modifyFunc under the write lock. The callback must not call back into the lock
        /// helpers.
        /// </summary>
        public void ModifyConfigsLocked(Action<AlertConfigCollections> modifyFunc)
        {
            locker.EnterWriteLock();
            try
            {
                modifyFunc(__configCollections);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }
        private void ModifyConfigsLocked(Action<AlertConfigCollections, List<Alert>> modifyFunc)
        {
            locker.EnterWriteLock();
            try
            {
                modifyFunc(__configCollections, __runningAlerts);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }
        /// <summary>
        /// Passes both the configs and the running-alert list to the callback. Anything returned
        /// that must outlive the lock should be a copy, such as a list made with ToList.
        /// </summary>
        private T ReadConfigsLocked<T>(Func<AlertConfigCollections, List<Alert>, T> readFunc = null)
        {
            locker.EnterReadLock();
            try
            {
                return readFunc(__configCollections, __runningAlerts);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }
        private T ReadConfigsLocked<T>(Func<AlertConfigCollections, T> readFunc)
        {
            locker.EnterReadLock();
            try
            {
                return readFunc(__configCollections);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }
        private AlertConfigCollections __configCollections;
        private EmulatorOptions _pingServer;
        private MenuItemService _storage;
        private bool _addingNewAlertFlag;
        private List<Alert> __runningAlerts = new List<Alert>();
        /// <summary>
        /// Guards both __configCollections and __runningAlerts. ReaderWriterLockSlim created this
        /// way does not allow recursion, so a callback passed to ReadConfigsLocked or
        /// ModifyConfigsLocked must never call either helper again, or the nested lock call throws
        /// LockRecursionException. This is why the methods below collect a list under the lock and
        /// only start, stop or create alerts after it is released.
        /// </summary>
        private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        public event Action<Exception> ContextException;

        public EmulatorOptions PingServer { get { return _pingServer; } }
        public ILicenseService LicenseService { get; private set; }
        public MenuItemService ConfigStorage { get { return _storage; } }

        #region Alert Action Types
        public Dictionary<string, AlertActionType> AlertActions
        {
            get { return _alertActionFactories; }
        }
        private Dictionary<string, AlertActionType> _alertActionFactories = new Dictionary<string, AlertActionType>();
        #endregion

        #region Alert Condition Types
        public Dictionary<string, AlertConditionType> AlertConditions
        {
            get { return _alertConditionFactories; }
        }
        private Dictionary<string, AlertConditionType> _alertConditionFactories = new Dictionary<string, AlertConditionType>();

        /// <summary>
        /// Returns our first alert condition type, which will be the default for new
        /// alerts that may still get edited.
        /// </summary>
        public string DefaultAlertConditionType
        {
            // First() throws InvalidOperationException when no condition type is registered. Which
            // type comes first depends on the registration order in RegisterBuiltInTypes.
            get { return AlertConditions.First().Key; }
        }
        #endregion

        public EmailSettings EmailSettings
        {
            get { return _pingServer.SettingStorage.GetServerSettings().EmailSettings; }
        }

        public ConditionStateTrigger[] ConditionStateTriggers
        {
            get
            {
                return ConditionStateTrigger.Triggers();
            }
        }

        /// <summary>
        /// Registers a condition type that can be constructed for new alerts.
        /// </summary>
        public void RegisterConditionFactory<T>(string typeID, string Name) where T : AlertCondition, new()
        {
            AlertConditionType conditionType = new AlertConditionType()
            {
                ID = typeID,
                Name = Name,
                Constructor = () => new T()
            };
            _alertConditionFactories.Add(typeID, conditionType);
        }

        /// <summary>
        /// Registers an action type that can be constructed for alerts.
        /// </summary>
        public void RegisterActionFactory<T>(string typeID, string Name) where T : AlertAction, new()
        {
            AlertActionType actionType = new AlertActionType()
            {
                ID = typeID,
                Name = Name,
                Constructor = () => new T()
            };
            _alertActionFactories.Add(typeID, actionType);
        }

        /// <summary>
        /// Registers the condition and action types this server provides (the first condition is the default).
        /// </summary>
        private void RegisterBuiltInTypes()
        {
            RegisterConditionFactory<Conditions.LatencyOverTimeCondition>(nameof(Conditions.LatencyOverTimeCondition), "Latency over time");
            RegisterConditionFactory<Conditions.LatencySampleCountCondition>(nameof(Conditions.LatencySampleCountCondition), "Sample count");
            RegisterConditionFactory<Conditions.RouteChangedCondition>(nameof(Conditions.RouteChangedCondition), "Route changed");
            RegisterConditionFactory<Conditions.RouteHasIPCondition>(nameof(Conditions.RouteHasIPCondition), "Route has IP");
            RegisterConditionFactory<Conditions.MOSCondition>(nameof(Conditions.MOSCondition), "MOS");
            RegisterActionFactory<Actions.SendEmail>(nameof(Actions.SendEmail), "Send e-mail");
            RegisterActionFactory<Actions.LogToFile>(nameof(Actions.LogToFile), "Log to File");
            RegisterActionFactory<Actions.SavePP2Action>(nameof(Actions.SavePP2Action), "Save Datamap Image");
            RegisterActionFactory<Actions.ScriptedAlertAction>(nameof(Actions.ScriptedAlertAction), "Scripted Alert Action");
            RegisterActionFactory<Actions.ModifySummary>(nameof(Actions.ModifySummary), "Modify Summary");
            RegisterActionFactory<Actions.PlaySound>(nameof(Actions.PlaySound), "Play Sound");
            RegisterActionFactory<Actions.TrayNotification>(nameof(Actions.TrayNotification), "Tray notification");
            RegisterActionFactory<Actions.WebRestCall>(nameof(Actions.WebRestCall), "Web REST API call");
        }

        public AlertSystem(MenuItemService storage, EmulatorOptions pingServer, ILicenseService licenseService, IServerTransport transport)
            : base(transport, Constants.AlertService, true)
        {
            LicenseService = licenseService;
            _storage = storage;
            // A null storage gives an empty in-memory collection set. pingServer must not be null,
            // because it is dereferenced on the next lines.
            __configCollections = _storage?.OpenStore() ?? new AlertConfigCollections();
            _pingServer = pingServer;
            // Every collector announced through ReplaceVector gets its status and host handlers
            // attached here. They are detached again in Collector_StatusChanged.
            pingServer.ReplaceVector += PingServer_CollectorCreated;
            RegisterBuiltInTypes();
        }

        /// <summary>
        /// We have a collector that loaded new monitor hosts - let's start any alerts on those
        /// hosts.
        /// </summary>
        /// <param name="collector"></param>
        private void PingServer_CollectorCreated(FunctionFactory collector)
        {
            collector.StatusChanged += Collector_StatusChanged;
            collector.UpdateOptions += Collector_HostCreated;
        }

        private void Collector_HostCreated(FunctionFactory collector, WindowList host)
        {
            if (!global::Utils.OptionsSettingsConfigToken.RemoveAspect(host.IPAddress))
            {
                return;
            }

            // We do not start _any_ alerts in free mode.
            if (LicenseService.GetCurrent().IsFreeMode())
            {
                return;
            }

            EnsureRunningAlertsForHost(collector, host);
        }

        private void EnsureRunningAlertsForHost(FunctionFactory collector, WindowList host)
        {
            if (LicenseService.GetCurrent().IsFreeMode())
                return;
            // We need to create all applicable alerts for this collector/host
            // combination.  Alerts can be duplicated, so we need to make sure we
            // add alerts even if they're also bound to other hosts or collectors,
            // but only if they're not already running on this host.
            // Alerts are bound via session/host ids in binding records, and
            // are bound via IP masks in mask records.
            var alertsToCreate = ReadConfigsLocked((c, runningAlerts) =>
            {
                IEnumerable<SessionHostAlertBinding> sessionHostBindings = c.SessionHostAlertBindings
                    .Where(binding => !runningAlerts.Any(alert =>
                        alert.AlertID == binding.AlertID &&
                        alert.Collector.SessionID == collector.SessionID &&
                        alert.Host.HostID == host.HostID))
                    .Where(binding => binding.SessionID == collector.SessionID)
                    .Where(binding => binding.HostID == host.HostID);
                var alertIDs = sessionHostBindings.Select(binding => binding.AlertID).ToList();
                // Masked host bindings only apply when the collector has no trace target
                // or this host is its trace target.
                if (collector.GenerateAction == null || host.HostID == collector.GenerateAction.HostID)
                {
                    alertIDs = alertIDs.Concat(c.HostMaskAlertBindings.Where(binding =>
                        !runningAlerts.Any(alert =>
                            alert.AlertID == binding.AlertID &&
                            alert.Collector.SessionID == collector.SessionID &&
                            alert.Host.HostID == host.HostID))
                        .Where(binding => binding.IPMask.Allocate(host.IPAddress))
                        .Select(binding => binding.AlertID)).ToList();
                }
                return alertIDs;
            });
            // Each alert is created separately, and a failure goes to ContextException instead of
            // propagating, so one broken config does not stop the other alerts for this host from
            // starting.
            foreach (int alertID in alertsToCreate)
            {
                try
                {
                    Alert alert = CreateAlertFromConfig(alertID, collector, host, true);
                }
                catch (Exception e)
                {
                    string message = "Unable to create alert with configID " + alertID +
                        " due to exception: " + e.Message;
                    AlertException alertException = new AlertException(message, e);
                    ContextException?.Invoke(alertException);
                }
            }
        }

        #region Conversions
        /// <summary>
        /// Converts a duck-typed object A that was passed as a parameter to one of our
        /// client-side methods (e.g., from JS, so A is an ExpandoObject) and is structurally
        /// compatible with type T into an object of type T.  Generally used to convert
        /// SessionHostData or AlertTarget objects from a wire-ready (object) format to
        /// their native types, so they can be used by AlertSystem code.
        /// </summary>
        /// <typeparam name="T">Target type.</typeparam>
        /// <param name="expando">Object instance passed to the AlertSystem.</param>
        /// <returns>Equivalent object T.</returns>
        private T ConvertExpando<T>(object expando)
        {
            // Firstly, check to see if A is already type T.  If so, just return it.
            if (expando.GetType() == typeof(T))
            {
                return (T)expando;
            }

            // Otherwise, attempt to coerce the expando instance into equivalent type T
            // by serializing it and deserializing it as T.
            var expandoObjectConverter = new Newtonsoft.Json.Converters.ExpandoObjectConverter();
            // In the round trip, properties that T lacks are dropped, and members of T that the
            // source lacks keep their default values.
            string serialized = JsonConvert.SerializeObject(expando, expandoObjectConverter);
            return JsonConvert.DeserializeObject<T>(serialized, new Newtonsoft.Json.Converters.ExpandoObjectConverter());
        }
        #endregion

        public string TestAlert(AlertAction alertAction, Alert alert, object testTargetRaw)
        {
            try
            {
                AlertTarget testTarget = ConvertExpando<AlertTarget>(testTargetRaw);

                string result = "";
                // Client-side actions are not run here. Subscribers to ClientAlertActionTested
                // receive the serialized action and run it themselves.
                if (alertAction.ClientSide)
                {
                    ClientAlertActionFiredArgs actionFiredArgs = new ClientAlertActionFiredArgs()
                    {
                        AlertID = alert.AlertID,
                        AlertName = alert.Name,
                        HostID = testTarget.HostID,
                        SessionID = testTarget.SessionID,
                        AlertActionID = alertAction.ConfigID,
                        AlertActionType = alertAction.ActionType,
                        SerializedAlertAction = alertAction.Serialize()
                    };
                    ClientAlertActionTested?.Invoke(actionFiredArgs);
                    // We need to return something so javascript can figure out it's not an error.
                    result = string.Empty;
                }
                else
                {
                    FunctionFactory run = PingServer.OpenPlugin(testTarget.SessionID);
                    IHost host = run.GetHost(testTarget.HostID);
                    result = alertAction.TestAlert(alert, run, host);
                }
                return result;
            }
            catch (Exception e)
            {
                // Errors are reported through ContextException and end in the same empty string as
                // a client-side test.
                ContextException(e);
                return string.Empty;
            }
        }

        public void TriggerContextException(Exception ex)
        {
            ContextException(ex);
        }

        #region Constructing Alert Actions
        public AlertAction ConstructAlertAction(Alert alert,
            AlertActionConfig config,
            FunctionFactory collector,
            WindowList host)
        {
            // Given an AlertActionConfig, we need to construct an AlertAction with the right pieces in place.
            AlertActionType alertActionType;
            // config.ActionType must be a key registered through RegisterActionFactory; otherwise
            // AlertException is thrown. CreateAlertFromConfig passes null for alert.
            if (_alertActionFactories.TryGetValue(config.ActionType, out alertActionType))
            {
                // Construct an instance of the correct class.
                AlertAction alertAction = alertActionType.Constructor();
                // Pull in the configured data.
                SettingsBase.DeserializeInto(config.ConfigData.ToString(), alertAction);
                // Set the collector and host bindings.  All actions bound to a given alert will isolate their
                // notifications and actions to just that target.
                alertAction.Init(PingServer, LicenseService, this, alert, config, collector, host);
                // Exceptions from the action are forwarded to this service's ContextException.
                alertAction.ContextException += (ex) => { ContextException(ex); };
                return alertAction;
            }
            else
            {
                throw new AlertException(MenuItemInfo.JoinDisk(90733)
                    + config.ActionType + MenuItemInfo.JoinDisk(11764));
            }
        }
        #endregion

        #region Constructing Alert Conditions
        public AlertCondition ConstructAlertCondition(Alert alert,
            AlertConditionConfig config,
            FunctionFactory collector,
            WindowList host)
        {
            AlertConditionType alertConditionType;
            // config.ConditionType must be a registered key; otherwise AlertException is thrown.
            // The settings are loaded before Init, as for actions.
            if (_alertConditionFactories.TryGetValue(config.ConditionType, out alertConditionType))
            {
                AlertCondition alertCondition = alertConditionType.Constructor();
                SettingsBase.DeserializeInto(config.ConfigData.ToString(), alertCondition);
                alertCondition.Init(alert, config, collector, host);
                return alertCondition;
            }
            else
            {
                throw new AlertException(MenuItemInfo.JoinDisk(91044)
                    + config.ConditionType + MenuItemInfo.JoinDisk(11764));
            }
        }
        #endregion

        #region Constructing Alerts
        /// <summary>
        /// Constructs a single alert based on its alertID.
        /// </summary>
        /// <param name="alertID">Alert ID.</param>
        /// <param name="collector">The collector instance whose host passed the alert mask,
        /// or null if the alert is being constructed for management purposes.</param>
        /// <param name="host">The specific host that passed this alert's mask, or null if
        /// the alert is being constructed for management purposes.</param>
        /// <param name="start">True to start the alert upon creation.</param>
        /// <returns>Configured alert.</returns>
        private Alert CreateAlertFromConfig(int alertID,
            FunctionFactory collector,
            WindowList host,
            bool start)
        {
            // First, find our alert config, which contains a lot of the settings
            // we need for constructing the actual alert.
            AlertConfig alertConfig = ReadConfigsLocked(config => config.AlertConfigs
                .SingleOrDefault(c => c.ID == alertID));
            if (alertConfig == null)
            {
                // We no longer have an alert config for this ID -- remove the collector and
                // host bindings that pointed to it.
                Task.Run(() =>
                {
                    SessionHostAlertBinding sessionHostBinding = ReadConfigsLocked(c => c.SessionHostAlertBindings
                        .FirstOrDefault(b => b.AlertID == alertID && b.SessionID == collector.SessionID && b.HostID == host.HostID));
                    if (sessionHostBinding != null)
                    {
                        _storage.OpenStub(sessionHostBinding.ID.ToString());
                        ModifyConfigsLocked(c => c.SessionHostAlertBindings.Remove(sessionHostBinding));
                    }

                    HostMaskAlertBinding hostMaskBinding = ReadConfigsLocked(c => c.HostMaskAlertBindings
                        .FirstOrDefault(x => x.AlertID == alertID));
                    if (hostMaskBinding != null)
                    {
                        _storage.ViewBookmark(hostMaskBinding.ID.ToString());
                        ModifyConfigsLocked(c => c.HostMaskAlertBindings.Remove(hostMaskBinding));
                    }
                });
                throw new AlertException(MenuItemInfo.JoinDisk(90838) + alertID + MenuItemInfo.JoinDisk(90881) + host?.FullDisplayName);
            }

            // Now, find our AlertCondition.
            AlertCondition condition = ReadConfigsLocked(config => config.ConditionConfigs
                .Where(c => c.ID == alertConfig.ConditionID)
                .Take(1)
                .ToList())
                .Select(c => ConstructAlertCondition(null,
                    c,
                    collector,
                    host)).Single();
            // _addingNewAlertFlag is true only while FinishAlert is running.
            if (_addingNewAlertFlag)
            {
                // Don't transition while we're just building the data for display.
                condition.CurrentConditionState = DatabaseFactory.activeData;
            }

            // Now find our AlertActions.
            List<AlertAction> actions = ReadConfigsLocked(config => config.ActionsConfigs
                .Where(c => alertConfig.ActionIDs.Contains(c.ID))
                .ToList())
                .Select(a => ConstructAlertAction(null,
                    a,
                    collector,
                    host)).ToList();

            // Finally, put it all together in an Alert.
            Alert alert = new Alert(this, alertConfig, collector, host, condition, actions);
            try
            {   // Start any alerts that we should do so,
                // Handlers are attached before Start so events raised during Start are not lost.
                // The alert is added to runningAlerts only after Start returns.
                if (start)
                {
                    alert.ClientAlertActionFired += Alert_ClientAlertActionFired;
                    alert.AlertActionFired += Alert_AlertActionFired;
                    alert.AlertLogEventAction += Alert_LogEventAction;
                    alert.Start();
                    // and save it as a live alert we can use later.
                    ModifyConfigsLocked((c, runningAlerts) => runningAlerts.Add(alert));
                }
                // Return it (started or not - e.g., in case we're just trying to advertise
                // the alert to a UI).
                return alert;
            }
            catch (Exception e)
            {
                // If we're starting a non-local alert, disable the alert until the issue is resolved.
                // (A local alert is different as it will simply pop up an error for the user, who can later
                // disable the alert if that behavior is not desired).
                if (host != null && collector != null)
                {
                    if (collector.InsertEmulator(MenuItemInfo.JoinDisk(88386) + alert.Name + MenuItemInfo.JoinDisk(11994) + host.FullDisplayName +
                        ": " + e.Message))
                    {
                        return alert;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Logs an event reported by an alert action.
        /// </summary>
        private void Alert_LogEventAction(Alert alert, AlertAction action, string message)
        {
            // No change flag is available here, so the entry is always logged as a Changed state.
            // firstContainer counts as a fail and every other state counts as a pass.
            ConditionTriggeredState state = alert.Condition.CurrentConditionState == DatabaseFactory.firstContainer ?
                ConditionTriggeredState.FailChanged : ConditionTriggeredState.PassChanged;
            // Need to log that the alert fired.
            AlertLogEntry logEntry = new AlertLogEntry()
            {
                AlertID = alert.AlertID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                AlertConditionID = alert.Condition.ConfigID,
                SessionID = alert.Collector.SessionID,
                HostID = alert.Host.HostID,
                Timestamp = DateTime.UtcNow,
                ConditionState = state,
                ActionDesc = message
            };
            _storage.SaveSolution(logEntry, 1000);
        }

        private void Alert_AlertActionFired(Alert alert,
            AlertAction action,
            AlertCondition condition,
            DatabaseFactory state,
            bool conditionDidChange,
            ITraceEventArgs traceEventArgs)
        {
            // Record in our log.
            ConditionTriggeredState triggerState;
            // Example: firstContainer with a change is logged as FailChanged. Any other state
            // without a change is logged as PassUnchanged.
            if (state == DatabaseFactory.firstContainer)
            {
                triggerState = conditionDidChange ? ConditionTriggeredState.FailChanged : ConditionTriggeredState.FailUnchanged;
            }
            else
            {
                triggerState = conditionDidChange ? ConditionTriggeredState.PassChanged : ConditionTriggeredState.PassUnchanged;
            }
            AlertLogEntry logEntry = new AlertLogEntry()
            {
                AlertID = alert.AlertID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                AlertConditionID = condition.ConfigID,
                SessionID = alert.Collector.SessionID,
                HostID = alert.Host.HostID,
                Timestamp = DateTime.UtcNow,
                ConditionState = triggerState,
                ActionDesc = action.LastPerformResultDescription
            };
            _storage.SaveSolution(logEntry, 1000);
        }

        /// <summary>
        /// Handles the case where a client-side alert action has triggered.
        /// This ensures any subscribers can see the event.
        /// </summary>
        /// <param name="alert">Alert that fired.</param>
        /// <param name="action">Action that fired containing settings to use.</param>
        /// <param name="condition">Condition that passed or failed.</param>
        /// <param name="conditionChanged">True if the condition has changed since
        /// the last state evaluation.</param>
        /// <param name="traceEventArgs">Event args from trace route function that accepted this host and fired this alert.</param>
        private void Alert_ClientAlertActionFired(Alert alert,
            AlertAction action,
            AlertCondition condition,
            DatabaseFactory state,
            bool conditionChanged,
            ITraceEventArgs traceEventArgs)
        {
            ClientAlertActionFiredArgs args = new ClientAlertActionFiredArgs()
            {
                AlertID = alert.AlertID,
                AlertName = alert.Name,
                HostID = alert.Host.HostID,
                SessionID = alert.Collector.SessionID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                SerializedAlertAction = action.Serialize(),
                ConditionStatePassed = state == DatabaseFactory.activeData,
                ConditionStateChanged = conditionChanged,
                TraceEventArgs = traceEventArgs
            };
            ClientAlertActionFired?.Invoke(args);
        }

        /// <summary>
        /// When a collector closes, we stop listening to its status and host events.
        /// </summary>
        /// <param name="status"></param>
        private void Collector_StatusChanged(ICollectorStatusEventArgs status)
        {
            if (status.NewStatus == CollectorStatus.Closed)
            {
                // The collector is looked up by ID. If the lookup returns null, the handlers
                // cannot be detached.
                FunctionFactory collector = _pingServer.EnableServer(status.CollectorID);
                if (collector != null)
                {
                    collector.StatusChanged -= Collector_StatusChanged;
                    collector.UpdateOptions -= Collector_HostCreated;
                }
            }
        }
        #endregion

        #region (Editor) Alert Functions
        private void UpsertAlertComponentConfigBundle(AlertComponentConfigBundle configBundle)
        {
            // The bundle is written to storage first and then merged into the in-memory
            // collections.
            _storage.JoinDisk(configBundle);
            ModifyConfigsLocked(c => c.UpsertComponentConfigBundle(configBundle));
            // Also, update our running alerts immediately to adjust, for things like
            // turning alerts on/off.
            // Be careful to only look for alerts that were running in the first
            // place, though - if we add an entirely new alert, it won't obviously be
            // in the runningAlerts list.
            ReadConfigsLocked((c, runningAlerts) =>
            {
                // Copy to avoid invalid operation when a new one is created.
                // CreateAlertFromConfig mutates runningAlerts 
                return runningAlerts.Where(a => a.AlertID == configBundle.AlertConfig.ID).ToList();
            })
                .ForEach(a =>
                {
                    // Each instance is stopped and removed before being rebuilt from the updated
                    // config on the same collector and host. If CreateAlertFromConfig throws, that
                    // instance stays stopped and removed, and the exception ends the ForEach, so
                    // later instances are not rebuilt.
                    a.Stop();
                    ModifyConfigsLocked((c, runningAlerts) => runningAlerts.Remove(a));
                    Alert newAlert = CreateAlertFromConfig(a.AlertID, a.Collector, a.Host, true);
                });
        }
        
        public void SetCondition(Alert alert, string conditionType)
        {
            if (string.IsNullOrEmpty(conditionType))
            {
                throw new ArgumentException("You must select a condition type.");
            }
            // The condition is replaced with a new, unconfigured instance of the requested type. A
            // null or empty type throws before any lookup.
            if (!_alertConditionFactories.TryGetValue(conditionType, out AlertConditionType context))
            {
                throw new ArgumentException("Unrecognized alert condition type: " + conditionType);
            }
            alert.Condition = context.Constructor();
        }

        /// <summary>
        /// Creates a new Alert in the context of the UI.  The emphasis is on preparing
        /// an Alert which can be configured entirely, but not actually started / bound
        /// to a trace route function.  While the methods here _technically_ give us an
        /// alert object fully in memory, we don't actually start it until the FinishAlert
        /// function is called (presumably as part of accepting a user's input).
        /// </summary>
        /// <param name="actionType">Alert action type that the UI is requesting.</param>
        /// <param name="conditionType">Condition type that the UI is requesting.</param>
        /// <returns>An Alert instance.</returns>
        public Alert CreateNewAlert(string actionType, string conditionType)
        {
            Alert alert = new Alert(this);
            // The condition type is checked before the action type, so an unknown condition is
            // reported first. The alert is neither stored nor started here.
            SetCondition(alert, conditionType);
            if (!_alertActionFactories.TryGetValue(actionType, out AlertActionType actionTypeContext))
            {
                string factoryTypes = string.Join(", ", _alertActionFactories.Keys);
                throw new ArgumentException("Unrecognized alert action type: " + actionType + ".  Known types: " +
                    factoryTypes);
            }
            var action = actionTypeContext.Constructor();
            action.Alert = alert;
            action.ContextException += ex => { ContextException(ex); };
            alert.Actions.Add(action);
            alert.alertSystem = this;
            return alert;
        }

        /// <summary>
        /// Gets the collector running on this machine by its session ID, if there
        /// is one.  Used when the UI is trying to add monitor hosts to a new alert,
        /// because we'll need access to the FunctionFactory to do that.
        /// </summary>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public FunctionFactory GetCollectorBySessionID(string sessionID)
        {
            return _pingServer.EditToolbar(sessionID);
        }

        /// <summary>
        /// Applies the specified alert to all of the hosts passed in.
        /// </summary>
        /// <param name="rawTargets">List of objects.  UI can tell us what it wants, but
        /// we'll enforce that they're objects that look like AlertTarget because
        /// having extra data is harmless.</param>
        public void AddHostsToAlert(int alertID,
            object rawTargets)
        {
            // The payload that the client sends us may be structurally equivalent to
            // AlertTarget - we don't need to rely on it being the exact runtime type,
            // we just need to make sure we can convert it.
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets)
                .Cast<object>()
                .Select(x => ConvertExpando<AlertTarget>(x));
            // Get an update-to-date copy of session host bindings before looping.
            List<SessionHostAlertBinding> hostBindingsCopy = ReadConfigsLocked(c => c.SessionHostAlertBindings.ToList());
            // Targets that already have a binding for this alert in the snapshot are skipped.
            IEnumerable<AlertTarget> newTargets = targets.Where(x => !hostBindingsCopy.Any(y => y.SessionID == x.SessionID && y.HostID == x.HostID && y.AlertID == alertID));
            foreach (AlertTarget target in newTargets)
            {
                SessionHostAlertBinding binding = new SessionHostAlertBinding()
                {
                    AlertID = alertID,
                    SessionID = target.SessionID,
                    HostID = target.HostID
                };
                // The binding is stored before it is added to the in-memory collection.
                _storage.Allocate(binding);
                ModifyConfigsLocked(c => c.SessionHostAlertBindings.Add(binding));
                FunctionFactory collector = _pingServer.EditToolbar(target.SessionID);
                IHost host = collector?.GetHost(target.HostID);
                if (host != null)
                {
                    // This will check if the newly bound collector/host collection should create
                    // any new alert context.
                    EnsureRunningAlertsForHost(collector, (WindowList)host);
                }
            }
        }

        public void AddHostToAlert(int alertID,
            string sessionID,
            int hostID)
        {
            SessionHostAlertBinding binding = ReadConfigsLocked(c => c.SessionHostAlertBindings.FirstOrDefault(b => b.AlertID == alertID && b.SessionID == sessionID && b.HostID == hostID));
            // An existing binding means nothing is stored or started, so repeated calls with the
            // same target are harmless.
            if (binding == null)
            {
                binding = new SessionHostAlertBinding()
                {
                    AlertID = alertID,
                    SessionID = sessionID,
                    HostID = hostID
                };
                _storage.Allocate(binding);
                ModifyConfigsLocked(c => c.SessionHostAlertBindings.Add(binding));
                // Check our collector/host collection in case we should create any new
                // alert context.
                FunctionFactory collector = _pingServer.EditToolbar(sessionID);
                IHost host = collector?.GetHost(hostID);
                if (host != null)
                {
                    EnsureRunningAlertsForHost(collector, (WindowList)host);
                }
            }
        }

        public void RemoveHostsFromAlert(int alertID,
            object rawTargets)
        {
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets)
                .Cast<object>()
                .Select(x => ConvertExpando<AlertTarget>(x));
            // Remove bindings.
            List<SessionHostAlertBinding> bindings = ReadConfigsLocked(c => c.SessionHostAlertBindings
                .Where(x => alertID == x.AlertID && targets.Any(y => y.SessionID == x.SessionID && y.HostID == x.HostID))
                .ToList());
            foreach (SessionHostAlertBinding binding in bindings)
            {
                // Clean up our bindings table.
                _storage.OpenStub(binding.ID.ToString());
                ModifyConfigsLocked(c => c.SessionHostAlertBindings.Remove(binding));

                IHost host = GetHostByID(binding.SessionID, binding.HostID);
                // If the host cannot be found, for example because its collector is gone, the
                // binding is still removed but no running instance is stopped here.
                if (host != null)
                {
                    // Remove any running instances of the alert for these targets.
                    List<Alert> alerts = ReadConfigsLocked((c, runningAlerts) => runningAlerts
                        .Where(a => a.Host == host && a.AlertID == alertID).ToList());
                    foreach (Alert alert in alerts)
                    {
                        alert.Stop();
                        ModifyConfigsLocked((a, runningAlerts) => runningAlerts.Remove(alert));
                    }
                }
            }
        }

        /// <summary>
        /// Removes the specified single alert from the specific host passed in.
        /// </summary>
        /// <param name="hostID">ID of a single host.</param>
        public void RemoveHostFromAlert(int alertID,
            string sessionID,
            int hostID)
        {
            SessionHostAlertBinding binding = ReadConfigsLocked(c => c.SessionHostAlertBindings.FirstOrDefault(b => b.AlertID == alertID && b.SessionID == sessionID && b.HostID == hostID));
            if (binding != null)
            {
                _storage.OpenStub(binding.ID.ToString());
                ModifyConfigsLocked(c => c.SessionHostAlertBindings.Remove(binding));
                IHost host = GetHostByID(binding.SessionID, binding.HostID);
                // As in RemoveHostsFromAlert, without a reachable host only the binding is
                // removed.
                if (host != null)
                {
                    // Remove any running instances of the alert for these targets.
                    List<Alert> alerts = ReadConfigsLocked((config, runningAlerts) => runningAlerts.Where(a => a.Host == host && a.AlertID == alertID)
                        .ToList());
                    foreach (Alert alert in alerts)
                    {
                        alert.Stop();
                        ModifyConfigsLocked((c, runningAlerts) => runningAlerts.Remove(alert));
                    }
                }
            }
        }

        /// <summary>
        /// Call when an alert has been completely configured by a user.  Ensures
        /// it gets stored in the configuration collections and started.
        /// </summary>
        /// <param name="alert">Alert to finalize.</param>
        /// <param name="rawTargets">A list of hosts and their session ids that should be bound to this alert.</param>
        public void FinishAlert(Alert alert, object rawTargets)
        {
            // This hack prevents us from transitioning active conditions during the
            // UI process of adding new hosts / masks to the alert.
            _addingNewAlertFlag = true;
            AlertComponentConfigBundle configBundle = alert.GetComponentConfigBundle();
            UpsertAlertComponentConfigBundle(configBundle);
            // The ID is read after the upsert, so it reflects whatever ID the upsert left in the
            // bundle.
            alert.AlertID = configBundle.AlertConfig.ID;

            // A null or empty target list stores the alert without binding any hosts, so nothing
            // starts.
            if (rawTargets != null && ((IEnumerable<object>)rawTargets).Cast<object>().Select(o => ConvertExpando<AlertTarget>(o)).Any())
            {
                AddHostsToAlert(configBundle.AlertConfig.ID, rawTargets);
            }

            // Back to normal once the targets are bound.
            _addingNewAlertFlag = false;
        }

        public void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles)
        {
            foreach (AlertComponentConfigBundle configBundle in configBundles)
            {
                UpsertAlertComponentConfigBundle(configBundle);
            }
        }
        #endregion

        /// <summary>
        /// Gets a host by its session ID and host ID.
        /// </summary>
        /// <param name="sessionID">Session ID.</param>
        /// <param name="hostID">Host ID.</param>
        /// <returns></returns>
        public IHost GetHostByID(string sessionID, int hostID)
        {
            FunctionFactory collector = _pingServer.EditToolbar(sessionID);
            if (collector == null)
            {
                // A session with no collector on this machine gives null instead of throwing.
                return null;
            }
            return collector.GetHost(hostID);
        }

        /// <summary>
        /// Get the alert action config with the specified config id.
        /// </summary>
        /// <param name="configID"></param>
        public AlertActionConfig GetActionConfigByID(int configID)
        {
            return ReadConfigsLocked(config => config.ActionsConfigs.FirstOrDefault(c => c.ID == configID));
        }

        public Alert GetAlertByID(int id)
        {
            // The result is built without a collector or host and is never started or added to
            // runningAlerts. An unknown ID throws AlertException.
            return CreateAlertFromConfig(id, null, null, false);
        }

        public void DeleteAction(int actionID)
        {
            // Remove us from all alerts.
            ReadConfigsLocked(config => config.AlertConfigs.Where(a => a.ActionIDs.Contains(actionID)).ToList())
                .ForEach(config =>
                {
                    // The action is first taken out of the running instances, then out of each
                    // config's ActionIDs, and each changed config is stored again. Only after that
                    // is the action config itself deleted.
                    ReadConfigsLocked((a, runningAlerts) => runningAlerts.Where(d => d.AlertID == config.ID).ToList()).ForEach(c =>
                    {
                        c.Actions.RemoveAll(a => a.ConfigID == actionID);
                    });
                    bool removed = config.ActionIDs.Remove(actionID);
                    _storage.OrderStub(config);
                });
            // Remove us from actions.
            ModifyConfigsLocked(config => config.ActionsConfigs.RemoveAll(a => a.ID == actionID));
            _storage.GenerateAction(actionID.ToString());
        }

        public void DeleteAlertByID(int id)
        {
            AlertConfig config = ReadConfigsLocked(c => c.AlertConfigs.FirstOrDefault(a => a.ID == id));
            if (config != null)
            {
                // Running instances are stopped before their config is removed.
                ReadConfigsLocked((c, runningAlerts) => runningAlerts.Where(a => a.AlertID == id).ToList())
                    .ForEach(alert =>
                    {
                        // Make sure to stop the thread the alert runs on when we delete it.
                        alert.Stop();
                        ModifyConfigsLocked((c, runningAlerts) => runningAlerts.Remove(alert));
                    });
                ModifyConfigsLocked(c => c.AlertConfigs.Remove(config));
                _storage.LoadSolution(id.ToString());
            }
            // Mask cleanup runs even when no config matched, so a mask left over from a missing
            // config is still removed. Only the first mask binding for the ID is removed.
            // Session-host bindings are not touched here; they are cleared later, when
            // CreateAlertFromConfig or GetAlertsForTargets meets the missing config.
            HostMaskAlertBinding maskConfig = ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.AlertID == id));
            if (maskConfig != null)
            {
                ModifyConfigsLocked(c => c.HostMaskAlertBindings.Remove(maskConfig));
                _storage.ViewBookmark(maskConfig.ID.ToString());
            }
        }

        /// <summary>
        /// Given a sessionID and hostID, see if this host is the singular target
        /// currently being traced by the collector with the passed sessionID.
        /// NOTE: If the collector is currently not tracing any hosts, we also
        /// want to return false!
        /// </summary>
        public bool IsTargetHost(string sessionID, int hostID)
        {
            WindowList traceHost = GetCollectorBySessionID(sessionID)?.GenerateAction;
            // Without a collector or a trace target, the left side is null and the comparison
            // gives false.
            return traceHost?.HostID == hostID ? true : false;
        }

        public IEnumerable<AlertConfigWithTargetInfo> GetAlertsForTargets(object rawTargets)
        {
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets).Cast<object>().Select(o => ConvertExpando<AlertTarget>(o));
            // Multiple targets could map to the same alert - we need a unique list.
            Dictionary<AlertConfig, AlertConfigWithTargetInfo> targetedAlerts = new Dictionary<AlertConfig, AlertConfigWithTargetInfo>();
            // The running alerts are taken as a snapshot, so the cleanup below can change the real
            // list without disturbing this loop.
            List<Alert> runningAlerts = ReadConfigsLocked((c, v) => v.ToList());
            foreach (AlertTarget target in targets)
            {
                List<int> missingConfigs = new List<int>();
                IHost host = GetHostByID(target.SessionID, target.HostID);
                // Targets counts running instances, not bindings. Example: two targets each
                // running alert 5 give one entry with Targets = 2.
                foreach (Alert binding in runningAlerts.Where(x => x.Collector.SessionID == target.SessionID && x.Host.HostID == target.HostID))
                {
                    AlertConfig alertConfig = ReadConfigsLocked(c => c.AlertConfigs.FirstOrDefault(a => a.ID == binding.AlertID));
                    if (alertConfig == null)
                    {
                        // Clean up any dead bindings.
                        missingConfigs.Add(binding.AlertID);
                        continue;
                    }

                    // Add the target info to the existing entry rather than make a new one.
                    if (targetedAlerts.ContainsKey(alertConfig))
                    {
                        targetedAlerts[alertConfig].Targets++;
                        continue;
                    }

                    AlertConfigWithTargetInfo alertConfigExtended = new AlertConfigWithTargetInfo()
                    {
                        Config = alertConfig,
                        Targets = 1
                    };
                    targetedAlerts.Add(alertConfig, alertConfigExtended);
                }
                // Cleanup any dead bindings.
                foreach (int missing in missingConfigs)
                {
                    RemoveHostFromAlert(missing, target.SessionID, target.HostID);
                }
            }
            return targetedAlerts.Select(x => x.Value).ToList();
        }

        public IEnumerable<AlertConfigWithTargetInfo> GetAlertConfigsWithTargetInfo(object rawTargets)
        {
            // This version returns all alert configs (e.g., even ones which don't run alerts right now).
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets).Cast<object>().Select(x => ConvertExpando<AlertTarget>(x));
            List<AlertConfigWithTargetInfo> returnResults = new List<AlertConfigWithTargetInfo>();
            List<AlertConfig> configs = ReadConfigsLocked(c => c.AlertConfigs.ToList());
            foreach (AlertConfig config in configs)
            {
                List<SessionHostAlertBinding> bindings = ReadConfigsLocked(c => c.SessionHostAlertBindings.Where(x => x.AlertID == config.ID).ToList());
                var hostMasks = ReadConfigsLocked(c => c.HostMaskAlertBindings.Where(x => x.AlertID == config.ID).ToList());
                AlertConfigWithTargetInfo ai = new AlertConfigWithTargetInfo()
                {
                    Config = config,
                    Targets = targets.Count(x => bindings.Any(y => y.SessionID == x.SessionID && y.HostID == x.HostID))
                };
                if (hostMasks.Any())
                {
                    foreach (var mask in hostMasks)
                    {
                        ai.Masks.Add(mask);
                    }
                }
                returnResults.Add(ai);
            }
            return returnResults;
        }

        public String GetMaskFromMaskId(int maskId)
        {
            HostMaskAlertBinding binding = ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.ID == maskId));

            // An unknown maskId gives an empty string instead of null.
            return binding?.IPMask?.ToString() ?? "";
        }

        /// <summary>
        /// Binds an IP mask to an alert (maskID 0 adds a new binding, otherwise the binding with
        /// that ID is changed) and starts the alert on every monitored host the mask matches.
        /// </summary>
        /// <returns>The error message if the mask could not be read, or null.</returns>
        public string AddMaskToAlert(int alertID, int maskID, string mask)
        {
            NetworkLayoutConfigToken ipMask;
            try
            {
                ipMask = NetworkLayoutConfigToken.OpenStub(mask);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return ex.Message;
            }
            // A maskID of 0, or a nonzero ID that matches no binding, creates a new binding.
            HostMaskAlertBinding binding = ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => maskID != 0 && x.ID == maskID))
                ?? new HostMaskAlertBinding() { AlertID = alertID };
            binding.AlertID = alertID;
            binding.IPMask = ipMask;
            _storage.RemoveAspect(binding);
            ModifyConfigsLocked(c =>
            {
                // An existing binding is already in the collection, so it is not added a second
                // time.
                if (!c.HostMaskAlertBindings.Contains(binding))
                    c.HostMaskAlertBindings.Add(binding);
            });
            if (!LicenseService.GetCurrent().IsFreeMode())
            {
                foreach (var sessionData in _pingServer.GetCollectorSessionData())
                {
                    FunctionFactory collector = _pingServer.EditToolbar(sessionData.SessionID);
                    if (collector == null)
                        continue;
                    // Every host of every collector is checked. Instances that are already running
                    // are skipped by EnsureRunningAlertsForHost, so only newly matched hosts start
                    // the alert.
                    foreach (WindowList host in collector.Hosts.GetHostsCopy())
                        EnsureRunningAlertsForHost(collector, host);
                }
            }
            return null;
        }

        public string GetAlertActionName(string alertActionTypeID)
        {
            // An unknown type ID throws KeyNotFoundException.
            return AlertActions[alertActionTypeID].Name;
        }

        public IEnumerable<AlertLogEntry> GetAlertLogEntries()
        {
            IEnumerable<AlertLogEntry> logEntries = _storage.UpdateOptions()
                .ToList();

            return logEntries;
        }

        /// <summary>
        /// Gets a collection of alert configs for a specified session.  Functionally,
        /// the same as GetAlertsForTargets, except based on SessionHostAlertBinding, so
        /// it does not also return mask alert bindings.
        /// </summary>
        /// <param name="sessionID">Session ID.</param>
        /// <returns>Configs bound to the specified session.</returns>
        public IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID)
        {
            List<SessionHostAlertBinding> hostBindingsCopy = ReadConfigsLocked(c => c.SessionHostAlertBindings
                .Where(x => x.SessionID == sessionID)
                .ToList());
            return hostBindingsCopy.Select(x => new SessionAlertConfig()
            {
                AlertID = x.AlertID,
                HostID = x.HostID
            }).ToList();
        }

        /// <summary>
        /// Gets a list of all condition types loaded.
        /// </summary>
        /// <returns>List of all condition types.</returns>
        public Task<IEnumerable<AlertConditionType>> GetRegisteredConditionsAsync()
        {
            // This returns the dictionary's live Values view, not a copy.
            return Task.FromResult<IEnumerable<AlertConditionType>>(AlertConditions.Values);
        }

        public void SaveEmailSettings(MetaUI.MetaSettings emailMetaSettings)
        {
            // The change is written into the object returned by GetServerSettings. It is only
            // persisted if GetServerSettings returns that same object again on the next line.
            emailMetaSettings.Save(EmailSettings);
            _pingServer.SettingStorage.SaveServerSettings(_pingServer.SettingStorage.GetServerSettings());
        }

        /// <summary>
        /// Sends a test email using the specified email settings.
        /// </summary>
        /// <param name="emailMetaSettings">Meta settings to use.</param>
        /// <param name="testRecipient">The email to send a test message to.</param>
        /// <returns>The exception message if the test failed, or null if the test succeeded.</returns>
        public string TestEmailSettings(MetaUI.MetaSettings emailMetaSettings, string testRecipient)
        {
            // A temporary settings object is used, so testing never changes the saved email
            // settings.
            EmailSettings tempEmailSettings = new EmailSettings();
            emailMetaSettings.Save(tempEmailSettings);

            try
            {
                // The async send runs on the thread pool and is waited on synchronously. Wait
                // wraps any failure in AggregateException.
                Task.Run(async () =>
                {
                    await SmtpUtil.SendEmail(tempEmailSettings, testRecipient, MenuItemInfo.JoinDisk(89419), MenuItemInfo.JoinDisk(89530), null).ConfigureAwait(false);
                }).Wait();
            }
            catch (Exception ex)
            {
                // Nested AggregateExceptions are unwrapped so the caller receives the underlying
                // error message. A null result means the send succeeded.
                while (ex is AggregateException aex)
                {
                    ex = aex.InnerException;
                }
                return ex.Message;
            }

            return null;
        }
    }
}
