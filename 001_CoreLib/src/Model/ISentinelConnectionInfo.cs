/*
 * Reports a MagHubClient connection state, the number of open Sentinel sessions and the last
 * connection error text.
 */
using CoreLib;
using MagHubClient;
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ISentinelConnectionInfo
    {
        [Member(1)]
        MagHubClientConnectionState ConnectionState { get; set; }

        [Member(2)]
        int OpenSentinelSessions { get; set; }

        [Member(3)]
        string LastConnectionErrorMessage { get; set; }
    }
}
