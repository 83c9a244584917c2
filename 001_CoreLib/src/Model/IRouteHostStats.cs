/*
 * Holds route host IDs and an array of IRouteHostStat, with SetStatDefs taking a NodeStack of
 * statistic definitions.
 */
using CoreLib;
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IRouteHostStats
    {
        [Member(order: 1)]
        int[] RouteHosts { get; set; }

        [Member(order: 2)]
        IRouteHostStat[] Stats { get; set; }

        void SetStatDefs(NodeStack statDefs);
    }
}
