/*
 * Describes an alert by ID and name, and links it to one condition and to any number of actions by
 * their IDs.
 */
using System.Collections.Generic;
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertConfig
    {
        public int ID { get; set; }

        public int ConditionID { get; set; }

        public string Name { get; set; } = string.Empty;

        public List<int> ActionIDs { get; set; } = new List<int>();
    }
}
