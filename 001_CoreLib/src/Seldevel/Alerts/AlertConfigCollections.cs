/*
 * Keeps in-memory lists of alert configurations, their conditions and actions, and the bindings of
 * alerts to host masks and session hosts. Only this class can replace the lists, but any caller
 * can change their contents. UpsertComponentConfigBundle merges a bundle's alert, condition and
 * actions into the matching lists, keyed by ID.
 */
using System.Collections.Generic;
using System.Linq;
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertConfigCollections
    {
        public List<HostMaskAlertBinding> HostMaskAlertBindings { get; private set; } = new List<HostMaskAlertBinding>();
        public List<SessionHostAlertBinding> SessionHostAlertBindings { get; private set; } = new List<SessionHostAlertBinding>();
        public List<AlertConfig> AlertConfigs { get; private set; } = new List<AlertConfig>();
        public List<AlertConditionConfig> ConditionConfigs { get; private set; } = new List<AlertConditionConfig>();
        public List<AlertActionConfig> ActionsConfigs { get; private set; } = new List<AlertActionConfig>();

        public void UpsertComponentConfigBundle(AlertComponentConfigBundle configBundle)
        {
            var existingAlert = AlertConfigs.FirstOrDefault(a => a.ID == configBundle.AlertConfig.ID);
            if (existingAlert != null)
            {
                // Replacing at the same index keeps the alert's position: updating ID 2 in [1,2,3]
                // leaves the order [1,2,3].
                var alertIndex = AlertConfigs.IndexOf(existingAlert);
                AlertConfigs.RemoveAt(alertIndex);
                AlertConfigs.Insert(alertIndex, configBundle.AlertConfig);
            }
            else
            {
                AlertConfigs.Add(configBundle.AlertConfig);
            }

            // Conditions and actions are removed and then re-appended, so updated entries move to
            // the end: existing actions [5,6,7] with bundle actions [6,8] become [5,7,6,8].
            // Actions missing from the bundle are kept.
            ConditionConfigs.RemoveAll(a => a.ID == configBundle.ConditionConfig.ID);
            ActionsConfigs.RemoveAll(a => configBundle.ActionConfigs.Any(c => c.ID == a.ID));

            ConditionConfigs.Add(configBundle.ConditionConfig);
            ActionsConfigs.AddRange(configBundle.ActionConfigs);
        }
    }
}
