/*
 * Client-side proxy for the alert system: each data method passes a member name, looked up as a
 * string, and its arguments to a remote call through the Remotable base class, and returns the
 * typed result. The two events subscribe and unsubscribe handlers under a fixed key per event.
 * EmailSettings and ConditionStateTriggers are not served through this proxy, and
 * GetAlertActionName answers locally without a remote call.
 */
using System;
using Seldevel.Alerts;
using Seldevel.Settings.Server;
using Remoting;

using System.Collections.Generic;

namespace CoreLib
{
    public class TemplateLoader : Remotable, IAlertSystem
    {
        public TemplateLoader(string objRef, IClientTransport transport) : base(objRef, transport)
        {
        }

        public event ActionService ClientAlertActionFired
        {
            // Add and remove use the same key, so a handler can later be unsubscribed.
            add { this.SubscribeEvent(value, MenuItemInfo.JoinDisk(71850)); }
            remove { this.UnsubscribeEvent(value, MenuItemInfo.JoinDisk(71850)); }
        }

        public event SolutionManager ClientAlertActionTested
        {
            add { this.SubscribeEvent(value, MenuItemInfo.JoinDisk(71895)); }
            remove { this.UnsubscribeEvent(value, MenuItemInfo.JoinDisk(71895)); }
        }

        public EmailSettings EmailSettings
        {
            // Every read throws InvalidOperationException, as does ConditionStateTriggers below.
            get { throw new InvalidOperationException(); }
        }

        public ConditionStateTrigger[] ConditionStateTriggers
        {
            get { throw new InvalidOperationException(); }
        }

        public string GetAlertActionName(string alertActionTypeID)
        {
            // Returns the same looked-up string whatever ID is passed.
            return MenuItemInfo.JoinDisk(71942);
        }

        public IEnumerable<AlertLogEntry> GetAlertLogEntries()
        {
            // Parameterless remote members still get an empty argument array.
            return DoRemoteFunction<IEnumerable<AlertLogEntry>>(GetMemberName(MenuItemInfo.JoinDisk(72013)), new object[] { });
        }

        public IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID)
        {
            return DoRemoteFunction<IEnumerable<ISessionAlertConfig>>(GetMemberName(MenuItemInfo.JoinDisk(72050)), new object[] { sessionID });
        }

        public void AddHostToAlert(int alertID, string sessionID, int hostID)
        {
            DoRemoteFunction(GetMemberName(MenuItemInfo.JoinDisk(72107)), new object[] { alertID, sessionID, hostID });
        }

        public string AddMaskToAlert(int alertID, int maskID, string mask)
        {
            return DoRemoteFunction<string>(GetMemberName(MenuItemInfo.JoinDisk(72136)), new object[] { alertID, maskID, mask });
        }

        /// <summary>
        /// The bundles travel as a single argument, so the remote side receives the whole
        /// collection in one call.
        /// </summary>
        public void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles)
        {
            DoRemoteFunction(GetMemberName(MenuItemInfo.JoinDisk(72165)), new object[] { configBundles });
        }

        public int GetAlertConfigCount()
        {
            return DoRemoteFunction<int>(GetMemberName(MenuItemInfo.JoinDisk(72198)), new object[] { });
        }
    }
}
