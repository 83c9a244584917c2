using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// A route: the hosts found at each hop, as shared by the sample sets that took it.
    /// </summary>
    public class WindowTable
    {
        public WindowTable() : this(new RouteHosts())
        {
        }

        public WindowTable(RouteHosts routeHosts)
        {
            Hosts = routeHosts;
        }

        public RouteHosts Hosts { get; private set; }

        public long RouteID { get; set; }

        public long DbID { get; set; }

        public bool IsComplete { get; set; }

        /// <summary> The number of sample sets that use this route. </summary>
        public int JoinDisk { get; set; }

        /// <summary> A new, incomplete route with the same hosts. </summary>
        public static WindowTable RemoveAspect(WindowTable route)
        {
            return new WindowTable(route.Hosts.Copy());
        }

        /// <summary> Finds the hop of the host with the given ID. </summary>
        public bool Allocate(int hostID, out ushort hopNumber)
        {
            foreach (var kvp in Hosts)
            {
                if (kvp.Value != null && kvp.Value.HostID == hostID)
                {
                    hopNumber = kvp.Key;
                    return true;
                }
            }
            hopNumber = 0;
            return false;
        }
    }
}
