using System.Linq;
using CoreLib;
using Seldevel.Utils;

namespace Seldevel.Alerts
{
    /// <summary>
    /// A closed set of triggers with fixed numeric values. Alert compares instances by reference,
    /// so only the static fields below should exist.
    /// </summary>
    public class ConditionStateTrigger : Enumeration
    {
        /// <summary>
        /// The private constructor keeps outside code from creating extra instances that would
        /// never equal the fields.
        /// </summary>
        private ConditionStateTrigger(int value, string displayName) : base(value, displayName) { }

        /// <summary>
        /// When action is taken only when the condition is met for the first time
        /// after it has not been met for one or more samples.
        ///    example:
        ///       condition: "3 consecutive samples of latency > 1000ms"
        ///       action: taken only once per event when this condition is met
        /// </summary>
        public static readonly ConditionStateTrigger WhenAlertConditionsStart = new ConditionStateTrigger(1, MenuItemInfo.JoinDisk(69256));

        /// <summary>
        /// Similar to WhenAlertConditionsStart, but this is taken only when the condition is 
        /// no longer met after it has been met for one or more samples.  An alert must be active
        /// (e.g. 2 consecutive samples greater than 1000ms latency) when the network condition passes (e.g. a third sample that is 100ms).
        ///    example:
        ///       condition: "3 consecutive samples of latency > 1000ms"
        ///       action: taken only once per event when this condition is no longer met
        /// </summary>
        public static readonly ConditionStateTrigger WhenAlertConditionsEnd = new ConditionStateTrigger(2, MenuItemInfo.JoinDisk(69311));

        /// <summary>
        /// This action is taken every time the condition is met, not just on the first consecutive sample that qualifies.
        ///    example:
        ///       condition: "3 consecutive samples of latency > 1000ms"
        ///       action: taken one each event when the condition is met.  SoundBeep, for example,
        ///               will be started 10 consecutive times if the condition is met for 10 consecutive samples
        /// </summary>
        public static readonly ConditionStateTrigger EachTimeAlertConditionsFail = new ConditionStateTrigger(3, MenuItemInfo.JoinDisk(69362));

        /// <summary>
        /// This action is taken after the condition is no longer met.
        ///    example:
        ///       condition: "3 consecutive samples of latency > 1000ms"
        ///       action: each action taken when the condition is NOT met.   For SoundBeep, the beep
        ///               will be disabled after the condition is met.
        /// </summary>
        public static readonly ConditionStateTrigger EachTimeAlertConditionsPass = new ConditionStateTrigger(4, MenuItemInfo.JoinDisk(69447));

        /// <summary>
        /// Perform action whenver ICMP replies are received, used for TCP/UDP alert sending
        /// </summary>
        public static readonly ConditionStateTrigger AlwaysNotifyAction = new ConditionStateTrigger(5, MenuItemInfo.JoinDisk(69544));

        /// <summary>
        /// Maps a stored number back to its trigger, with 1 through 5 as defined below.
        /// </summary>
        public static ConditionStateTrigger GetFromValue(int value)
        {
            return Enumeration.FromValueOrFirst<ConditionStateTrigger>(value);
        }
        /// <summary>
        /// AlwaysNotifyAction is left out of this list only. GetFromValue does not filter it.
        /// </summary>
        public static ConditionStateTrigger[] Triggers()
        {
            return GetAll<ConditionStateTrigger>().Where(c => c != AlwaysNotifyAction).ToArray();
        }
    }
}
