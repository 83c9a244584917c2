/*
 * Alert service interface: it raises events when client alert actions fire or are tested, exposes
 * email settings and condition triggers, and reads, counts or saves alert configurations per
 * session.
 */
namespace Seldevel.Alerts
{
    #region Using Directives

    using System.Collections.Generic;
    using CoreLib;
    using Seldevel.Settings.Server;

    #endregion

    public interface IAlertSystem
    {
        event ActionService ClientAlertActionFired;

        event SolutionManager ClientAlertActionTested;

        EmailSettings EmailSettings { get; }

        ConditionStateTrigger[] ConditionStateTriggers { get; }

        string GetAlertActionName(string alertActionTypeID);

        IEnumerable<AlertLogEntry> GetAlertLogEntries();

        /// <summary>
        /// Each returned item pairs one AlertID with one HostID for the given session.
        /// </summary>
        IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID);

        void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles);

        void AddHostToAlert(int alertID, string sessionID, int hostID);

        string AddMaskToAlert(int alertID, int maskID, string mask);

        int GetAlertConfigCount();
    }
}
