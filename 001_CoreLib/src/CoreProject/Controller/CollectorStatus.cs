/*
 * Collector states returned by Start, Pause and Close; implicit values run 0 to 4, so reordering
 * changes each number.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public enum CollectorStatus
    {
        Uninitialized,
        Closed,
        Running,
        Paused,
        AdminPaused
    }
}
