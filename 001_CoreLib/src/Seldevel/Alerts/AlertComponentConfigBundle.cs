/*
 * Groups one alert with its condition and its actions so that
 * AlertConfigCollections.UpsertComponentConfigBundle can write them together; ActionConfigs starts
 * as an empty list, not null.
 */
using System.Collections.Generic;
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertComponentConfigBundle
    {
        public AlertConfig AlertConfig { get; set; }
        public AlertConditionConfig ConditionConfig { get; set; }
        public List<AlertActionConfig> ActionConfigs { get; set; } = new List<AlertActionConfig>();

    }
}
