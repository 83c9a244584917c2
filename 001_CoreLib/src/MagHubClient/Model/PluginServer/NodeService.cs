/*
 * A server-serialized host model whose implicit conversion from WindowList copies the alias, ID,
 * address and name into a new instance; converting in the other direction yields null.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Remoting;
using Seldevel.Model;

namespace CoreLib {
    [ConstructClass(ConstructType.SERVERSERIAL)]
    public class NodeService : BasicHost, IHost {
        public NodeService() { }

        public static implicit operator NodeService(WindowList host) {
            return new NodeService { 
                AliasName = host.AliasName,
                HostID = host.HostID,
                IPAddress = host.IPAddress,
                HostName = host.HostName
            };
        }

        public static implicit operator WindowList(NodeService license) {
            return null;
        }
    }
}
