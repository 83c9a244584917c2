/*
 * Remoting contract for a collector status change: which collector, the action taken, the
 * resulting status, and whether this was its first start.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public interface ICollectorStatusEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        CollectorAction Action { get; set; }

        [Member(3)]
        CollectorStatus NewStatus { get; set; }

        [Member(4)]
        bool FirstTimeStarted { get; set; }
    }
}
