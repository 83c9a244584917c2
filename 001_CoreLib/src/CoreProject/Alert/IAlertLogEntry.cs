/*
 * Remoting contract for one alert log record, tying an alert, its action and its condition to a
 * session, a host and a timestamp.
 */
namespace Seldevel.Alerts
{
    #region Using Directives

    using Remoting;

    #endregion

    /// <summary>
    /// Each Member number tags one property for the Remoting contract; the numbers run from 1 to 10
    /// with no gaps.
    /// </summary>
    [Contract(1)]
    public interface IAlertLogEntry
    {
        [Member(1)]
        int ID { get; set; }

        [Member(2)]
        int AlertID { get; set; }

        [Member(3)]
        int AlertActionID { get; set; }

        [Member(4)]
        string AlertActionType { get; set; }

        [Member(5)]
        int AlertConditionID { get; set; }

        [Member(6)]
        string SessionID { get; set; }

        [Member(7)]
        int HostID { get; set; }

        [Member(8)]
        System.DateTime Timestamp { get; set; }

        /// <summary>
        /// Stores which of the four ConditionTriggeredState values applied for this entry.
        /// </summary>
        [Member(9)]
        ConditionTriggeredState ConditionState { get; set; }

        [Member(10)]
        string ActionDesc { get; set; }
    }
}
