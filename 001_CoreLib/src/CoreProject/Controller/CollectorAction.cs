/*
 * Collector lifecycle actions, carried in ICollectorStatusEventArgs.Action.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public enum CollectorAction
    {
        Initialized,
        Started,
        Paused,
        Closed
    }
}
