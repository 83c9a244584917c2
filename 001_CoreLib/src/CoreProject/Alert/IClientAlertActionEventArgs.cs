/*
 * Remoting contract carried by alert action events: which alert, host, session and action, the
 * action serialized as a string, and the related trace event args.
 */
namespace Seldevel.Alerts
{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public interface IClientAlertActionEventArgs
    {
        [Member(1)]
        int AlertID { get; set; }

        [Member(2)]
        string AlertName { get; set; }

        [Member(3)]
        int HostID { get; set; }

        [Member(4)]
        string SessionID { get; set; }

        [Member(5)]
        int AlertActionID { get; set; }

        [Member(6)]
        string AlertActionType { get; set; }

        [Member(7)]
        string SerializedAlertAction { get; set; }

        /// <summary>
        /// Together with ConditionStateChanged, these two flags span the same four cases that
        /// ConditionTriggeredState names.
        /// </summary>
        [Member(8)]
        bool ConditionStatePassed { get; set; }

        [Member(9)]
        bool ConditionStateChanged { get; set; }

        [Member(10)]
        Seldevel.Model.ITraceEventArgs TraceEventArgs { get; set; }
    }
}
