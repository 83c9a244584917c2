/*
 * Holds one alert action's stored settings: an ID, a display name, an action type string, the
 * condition state that triggers it, and its JSON configuration data.
 */
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertActionConfig
    {
        public int ID { get; set; } = 0;
        public Newtonsoft.Json.Linq.JObject ConfigData { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ActionType { get; set; }
        public ConditionStateTrigger StateTrigger { get; set; }

        public AlertActionConfig()
        {
        }

    }
}
