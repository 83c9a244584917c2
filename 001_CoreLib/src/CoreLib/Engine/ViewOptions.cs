using System.Collections.Generic;
using System.Linq;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// The latency of each hop of one sample set (key = hop number).
    /// </summary>
    public class ViewOptions : Dictionary<ushort, float>
    {
        public ViewOptions(RouteHosts hosts) : base(hosts.Count)
        {
        }

        /// <summary> The latency at the hop, or MenuFactory.firstContainer (no data) when there is none. </summary>
        public new float this[ushort hop]
        {
            get { return TryGetValue(hop, out float value) ? value : MenuFactory.firstContainer; }
            set { base[hop] = value; }
        }

        /// <summary> Drops the latencies of hops the route no longer has. </summary>
        public void OrderStub(RouteHosts hosts)
        {
            lock (this)
            {
                foreach (var hop in Keys.Where(h => h != 0 && !hosts.HasHostAtHop(h)).ToList())
                    Remove(hop);
            }
        }
    }
}
