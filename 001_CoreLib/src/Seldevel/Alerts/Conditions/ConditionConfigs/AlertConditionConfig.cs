/*
 * Holds one alert condition's stored settings: ID, name, a condition type string and JSON
 * configuration data, which EmailAlertTemplateDataSource reads to size its history range.
 */
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertConditionConfig
    {
        public int ID { get; set; } = 0;
        public Newtonsoft.Json.Linq.JObject ConfigData { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ConditionType { get; set; }

        public AlertConditionConfig()
        {
        }
    }
}
