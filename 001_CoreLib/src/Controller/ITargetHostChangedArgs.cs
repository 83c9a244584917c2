/*
 * Carries a collector ID, a numeric host ID and that host's IPAddress as contract members ordered
 * 1 to 3.
 */
using Remoting;

namespace Seldevel.Controller
{
    [Contract(1)]
    public interface ITargetHostChangedArgs
    {
        [Member(order: 1)]
        string CollectorID { get; set; }

        [Member(order: 2)]
        int HostID { get; set; }

        [Member(order: 3)]
        System.Net.IPAddress IPAddress { get; set; }
    }
}
