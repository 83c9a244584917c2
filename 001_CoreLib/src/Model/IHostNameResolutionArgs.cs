/*
 * Carries a collector ID, a host ID, and the host's alias and host name as contract members
 * ordered 1 to 4.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IHostNameResolutionArgs
    {
        [Member(order: 1)]
        string CollectorID { get; set; }

        [Member(order: 2)]
        int HostID { get; set; }

        [Member(order: 3)]
        string AliasName { get; set; }

        [Member(order: 4)]
        string HostName { get; set; }
    }
}
