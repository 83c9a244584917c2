/*
 * Pairs an array of host IDs with an array of per-host stat records, both set directly by callers;
 * SetStatDefs points each stat record at one shared definition set.
 */
using System.Linq;
using Remoting;
using Seldevel.Model;

namespace CoreLib {
    [ConstructClass(ConstructType.All)]
    public class DiskSet : IRouteHostStats {
        private int[] _hostIDs;
        private IRouteHostStat[] _stats;

        public DiskSet() {
        }

        public int[] RouteHosts {
            get { return _hostIDs; }
            set { _hostIDs = value; }
        }

        public IRouteHostStat[] Stats {
            get { return _stats; }
            set { _stats = value; }
        }


        //
        // Set the StatDef for all hops
        //
        public void SetStatDefs(NodeStack statDefs) {
            // A null Stats array makes this a no-op.
            if (Stats != null)
                foreach (IRouteHostStat hopStats in Stats) {
                    hopStats.StatDefs = statDefs;
                }
        }
    }
}
