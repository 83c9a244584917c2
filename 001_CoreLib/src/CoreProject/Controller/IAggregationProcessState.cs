/*
 * Remoting contract with a single flag telling whether aggregation has started.
 */
namespace Seldevel.Controller{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public interface IAggregationProcessState
    {
        [Member(1)]
        bool Started { get; set; }
    }
}
