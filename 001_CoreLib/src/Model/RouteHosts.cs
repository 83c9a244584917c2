using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CoreLib;

namespace Seldevel.Model
{
    /// <summary>
    /// The hosts of one route, keyed by hop number (hop 1 is the first router).
    /// </summary>
    public class RouteHosts : IEnumerable<KeyValuePair<ushort, WindowList>>
    {
        private readonly SortedList<ushort, WindowList> hosts = new SortedList<ushort, WindowList>();

        public WindowList this[ushort hop]
        {
            get { return hosts[hop]; }
            set { hosts[hop] = value; }
        }

        public int Count => hosts.Count;

        public WindowList LastHost => hosts.Count == 0 ? null : hosts.Values[hosts.Count - 1];

        public ushort LastHopNumber => hosts.Count == 0 ? (ushort)0 : hosts.Keys[hosts.Count - 1];

        /// <summary> The number of hops with a host that answered. </summary>
        public int ResponsiveHosts => hosts.Values.Count(h => h != null && !h.IsEmpty());

        public bool HasHostAtHop(ushort hop) => hosts.ContainsKey(hop);

        public void Set(ushort hop, WindowList host) => hosts[hop] = host;

        public bool TryGetHost(ushort hop, out WindowList host) => hosts.TryGetValue(hop, out host);

        public bool TryGetHopNumber(WindowList host, out ushort hop)
        {
            foreach (var kvp in hosts)
            {
                if (ReferenceEquals(kvp.Value, host) || (kvp.Value != null && host != null && !host.IsEmpty() && kvp.Value.HostID == host.HostID))
                {
                    hop = kvp.Key;
                    return true;
                }
            }
            hop = 0;
            return false;
        }

        public void Remove(ushort hop) => hosts.Remove(hop);

        /// <summary> Removes the host from every hop but the given one. </summary>
        public void RemoveHostsNotAtHop(WindowList host, ushort hop)
        {
            foreach (var key in hosts.Where(kvp => kvp.Key != hop && ReferenceEquals(kvp.Value, host)).Select(kvp => kvp.Key).ToList())
                hosts.Remove(key);
        }

        /// <summary> Removes the hops beyond the given one. </summary>
        public void ShortenToHop(ushort hop)
        {
            foreach (var key in hosts.Keys.Where(k => k > hop).ToList())
                hosts.Remove(key);
        }

        /// <summary> Where the last host also stands at an earlier hop, the route ends there. </summary>
        public void FixDuplicateOrdering()
        {
            var last = LastHost;
            if (last == null || last.IsEmpty())
                return;
            if (TryGetHopNumber(last, out ushort first) && first < LastHopNumber)
                ShortenToHop(first);
        }

        public RouteHosts Copy()
        {
            var copy = new RouteHosts();
            foreach (var kvp in hosts)
                copy.hosts.Add(kvp.Key, kvp.Value);
            return copy;
        }

        /// <summary> True when both routes hold the same hosts at the same hops. </summary>
        public bool HasSameHosts(RouteHosts other)
        {
            if (other == null || other.hosts.Count != hosts.Count)
                return false;
            foreach (var kvp in hosts)
            {
                if (!other.hosts.TryGetValue(kvp.Key, out var host) || !SameHost(kvp.Value, host))
                    return false;
            }
            return true;
        }

        /// <summary> True when every answering host of the partial route stands at the same hop here. </summary>
        public bool Matches(RouteHosts partial)
        {
            foreach (var kvp in partial.hosts)
            {
                if (kvp.Value == null || kvp.Value.IsEmpty())
                    continue;
                if (!hosts.TryGetValue(kvp.Key, out var host) || host == null || !host.Allocate(kvp.Value))
                    return false;
            }
            return true;
        }

        /// <summary> The host IDs by hop: element i is hop i + 1 (0 where no host). </summary>
        public int[] GetHostIDs()
        {
            var result = new int[LastHopNumber];
            foreach (var kvp in hosts)
                if (kvp.Key > 0)
                    result[kvp.Key - 1] = kvp.Value?.HostID ?? 0;
            return result;
        }

        public IEnumerable<WindowList> GetHosts() => hosts.Values.Where(h => h != null && !h.IsEmpty()).Distinct();

        private static bool SameHost(WindowList a, WindowList b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return a.HostID == b.HostID;
        }

        public IEnumerator<KeyValuePair<ushort, WindowList>> GetEnumerator() => hosts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
