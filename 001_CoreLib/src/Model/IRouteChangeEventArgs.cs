/*
 * Pairs a collection ID with the array of host IDs on a route.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IRouteChangeEventArgs
    {
        [Member(order: 1)]
        string CollectionID { get; set; }

        [Member(order: 2)]
        int[] HostIDs { get; set; }
    }
}
