/*
 * Links one condition and a list of actions to a host, and runs those actions as trace samples for
 * that host arrive. Start starts the server-side actions and the condition, marks the host as
 * alerted, and subscribes to the host's trace events from the collector. Stop undoes the same
 * steps, and the two must alternate. Each sample goes to the condition, and its state before and
 * after picks which actions run. The three events use lock-free subscription, and GetConfig and
 * GetComponentConfigBundle turn the alert back into configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CoreLib;
using MetaUI;
using Seldevel.Model;

namespace Seldevel.Alerts
{
    [MetaSettingOption(MemberInclusion.OptOut)]
    public class Alert
    {
        protected internal IAlertSystem alertSystem;
        //================================================================//
        //  alert
        public string Name { get; set; } = string.Empty;

        //================================================================//
        //  condition
        private AlertCondition _alertCondition;

        public Alert() { }
        /// <summary>
        /// Use this to populate with a config
        /// </summary>
        public Alert(AlertSystem _alertSystem)
        {
            Actions = new List<AlertAction>();
            this.alertSystem = _alertSystem;
        }
        /// <summary>
        /// Wires the back-references, so the condition and every action point at this alert and can
        /// reach it when they run.
        /// </summary>
        public Alert(AlertSystem _alertSystem, AlertConfig alertConfig, FunctionFactory collector, WindowList host, AlertCondition condition, List<AlertAction> actions)
        {
            this.alertSystem = _alertSystem;
            AlertID = alertConfig.ID;
            Name = alertConfig.Name;
            Collector = collector;
            Host = host;
            Condition = condition;
            Condition.Alert = this;
            Actions = actions;
            foreach (AlertAction action in actions)
            {
                action.Alert = this;
            }
        }

        private PaneStream clientAlertActionFired;
        /// <summary>
        /// Lock-free add and remove: each reads the current delegate, builds the combined or
        /// reduced one, and retries if another thread replaced the field in between, so concurrent
        /// subscribers are never lost.
        /// </summary>
        public event PaneStream ClientAlertActionFired
        {
            add
            {
                PaneStream oldHandler, newHandler;
                do
                {
                    oldHandler = clientAlertActionFired;
                    newHandler = (PaneStream)Delegate.Combine(oldHandler, value);
                } while (Interlocked.CompareExchange(ref clientAlertActionFired, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                PaneStream oldHandler, newHandler;
                do
                {
                    oldHandler = clientAlertActionFired;
                    newHandler = (PaneStream)Delegate.Remove(oldHandler, value);
                } while (Interlocked.CompareExchange(ref clientAlertActionFired, newHandler, oldHandler) != oldHandler);
            }
        }

        private PaneStream alertActionFired;
        public event PaneStream AlertActionFired
        {
            add
            {
                PaneStream oldHandler, newHandler;
                do
                {
                    oldHandler = alertActionFired;
                    newHandler = (PaneStream)Delegate.Combine(oldHandler, value);
                } while (Interlocked.CompareExchange(ref alertActionFired, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                PaneStream oldHandler, newHandler;
                do
                {
                    oldHandler = alertActionFired;
                    newHandler = (PaneStream)Delegate.Remove(oldHandler, value);
                } while (Interlocked.CompareExchange(ref alertActionFired, newHandler, oldHandler) != oldHandler);
            }
        }

        private QueueInfo alertLogEventAction;
        public event QueueInfo AlertLogEventAction
        {
            add
            {
                QueueInfo oldHandler, newHandler;
                do
                {
                    oldHandler = alertLogEventAction;
                    newHandler = (QueueInfo)Delegate.Combine(oldHandler, value);
                } while (Interlocked.CompareExchange(ref alertLogEventAction, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                QueueInfo oldHandler, newHandler;
                do
                {
                    oldHandler = alertLogEventAction;
                    newHandler = (QueueInfo)Delegate.Remove(oldHandler, value);
                } while (Interlocked.CompareExchange(ref alertLogEventAction, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Returns the first action whose ConfigID matches, or null when none does.
        /// </summary>
        public AlertAction GetActionByID(int actionID)
        {
            return this.Actions.FirstOrDefault(a => a.ConfigID == actionID);
        }

        public int AlertID { get; set; }
        [MetaSettingIgnore()]
        public bool Started { get; private set; }

        public AlertCondition Condition
        {
            get { return _alertCondition; }
            // A non-null value gets its Alert pointed here. Assigning null leaves the old
            // condition's back-reference untouched.
            set { _alertCondition = value; if (value != null) value.Alert = this; }
        }
        public List<AlertAction> Actions { get; set; }

        /// <summary>
        /// Linear search that returns the position in Actions. For example, ConfigIDs [7, 9] with
        /// actionID 9 give 1, and an unknown ID gives -1.
        /// </summary>
        public int GetActionIndexByID(int actionID)
        {
            for (int i = 0; i < Actions.Count; i++)
                if (Actions[i].ConfigID == actionID)
                    return i;
            return -1;
        }

        [MetaSettingIgnore()]
        public WindowList Host { get; private set; }
        [MetaSettingIgnore()]
        public FunctionFactory Collector { get; private set; }

        /// <summary>
        /// Converts the incoming args through PackageType.JoinDisk and hands them to the overload
        /// below, which does the work.
        /// </summary>
        private void HostEvents_TraceHop(ITraceEventArgs args)
        {
            HostEvents_TraceHop(PackageType.JoinDisk(args));
        }

        //================================================================//
        private ActionEventArgs hostEvents;
        /// <summary>
        /// Feeds one sample to the condition and decides from the state change which actions run.
        /// </summary>
        private void HostEvents_TraceHop(ActionStream traceEventArgs)
        {
            try
            {
                DatabaseFactory prevState = Condition.CurrentConditionState;
                Condition.NewSample(traceEventArgs.Latency, traceEventArgs.TraceDate);
                DatabaseFactory state = Condition.CurrentConditionState;
                bool stateChanged = prevState != state;

                // No action runs while the previous state is the type's default, so the sample
                // that first moves the condition off that default triggers nothing.
                if (prevState != default(DatabaseFactory))
                    foreach (AlertAction action in Actions)
                    {
                        bool doAction = false;
                        // With states activeData then firstContainer, both the Fail and Start
                        // triggers fire. A further firstContainer sample fires only Fail. A return
                        // to activeData fires Pass and End. AlwaysNotifyAction fires on every
                        // sample.
                        if (action.StateTrigger == ConditionStateTrigger.EachTimeAlertConditionsFail && state == DatabaseFactory.firstContainer)
                            doAction = true;
                        else if (action.StateTrigger == ConditionStateTrigger.EachTimeAlertConditionsPass && state == DatabaseFactory.activeData)
                            doAction = true;
                        else if (action.StateTrigger == ConditionStateTrigger.WhenAlertConditionsStart && stateChanged && state == DatabaseFactory.firstContainer)
                            doAction = true;
                        else if (action.StateTrigger == ConditionStateTrigger.WhenAlertConditionsEnd && stateChanged && state == DatabaseFactory.activeData)
                            doAction = true;
                        else if (action.StateTrigger == ConditionStateTrigger.AlwaysNotifyAction)
                            doAction = true;
                        if (doAction)
                        {
                            // Client-side actions run only their stub here and are announced
                            // through ClientAlertActionFired. Server-side actions do the real
                            // work.
                            if (action.ClientSide)
                            {
                                action.StubPerformAction(state, stateChanged, traceEventArgs);
                                clientAlertActionFired?.Invoke(this, action, Condition, state, stateChanged, traceEventArgs);
                            }
                            else
                                action.PerformAction(state, stateChanged, traceEventArgs);

                            // Raised for every action that ran, client-side or not. The
                            // null-conditional call reads the field once, so a concurrent removal
                            // cannot null it mid-call.
                            alertActionFired?.Invoke(this, action, Condition, state, stateChanged, traceEventArgs);
                        }
                    }
            }
            catch (Exception e)
            {
                // The failure is swallowed only when a host and collector exist and InsertEmulator
                // returns true for the composed message with the alert name, host display name and
                // exception text. Otherwise the bare throw rethrows with the original stack.
                if (!(Host != null && Collector != null && Collector.InsertEmulator(String.Concat(new string[] { MenuItemInfo.JoinDisk(69048), Name, MenuItemInfo.JoinDisk(69089), Host.FullDisplayName, MenuItemInfo.JoinDisk(182), e.Message }))))
                    throw;
            }
        }

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public void WriteToAlertEventLog(AlertAction action, string message)
        {
            alertLogEventAction?.Invoke(this, action, message);
        }

        public void Start()
        {
            // A second Start throws rather than subscribing the handler twice.
            if (Started)
                throw new Exception(MenuItemInfo.JoinDisk(69108));

            Started = true;

            // Client-side actions are not started here. They only ever receive StubPerformAction
            // calls.
            foreach (AlertAction action in Actions)
                if (!action.ClientSide)
                    action.Start();

            Condition.Start();
            Collector.SetHostHasAlert(Host.HostID, true);
            hostEvents = WindowStream.JoinDisk(Collector.GetHostEvents(Host.HostID));
            hostEvents.TraceHop += new EmulatorLoader(this.HostEvents_TraceHop);
        }

        /// <summary>
        /// Throws if the alert is not running. Removal with a fresh delegate works because
        /// delegates compare equal by target and method.
        /// </summary>
        public void Stop()
        {
            if (!Started)
                throw new Exception(MenuItemInfo.JoinDisk(69169));

            Started = false;

            foreach (AlertAction action in Actions)
                if (!action.ClientSide)
                    action.Stop();

            Collector.SetHostHasAlert(Host.HostID, false);
            Condition.Stop();
            hostEvents.TraceHop -= new EmulatorLoader(this.HostEvents_TraceHop);
        }

        /// <summary>
        /// Refers to the condition and actions only by ConfigID, so Condition must be set. A null
        /// Name is stored as empty.
        /// </summary>
        public AlertConfig GetConfig()
        {
            AlertConfig config = new AlertConfig
            {
                ID = AlertID,
                Name = Name ?? String.Empty
            };
            config.ConditionID = Condition.ConfigID;
            config.ActionIDs.AddRange(Actions.Select(a => a.ConfigID));
            return config;
        }
        /// <summary>
        /// Unlike GetConfig, this bundle carries the full condition and action configurations as
        /// well.
        /// </summary>
        public AlertComponentConfigBundle GetComponentConfigBundle()
        {
            AlertComponentConfigBundle bundle = new AlertComponentConfigBundle()
            {
                AlertConfig = GetConfig()
            };
            bundle.ConditionConfig = Condition.GetConfig();
            bundle.ActionConfigs = Actions.Select(a => a.GetConfig()).ToList();
            return bundle;
        }
    }
}
