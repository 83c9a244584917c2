/*
 * Reports a MagHubClient connection state, the count of open Magneto sessions and the last
 * connection error message.
 */
using CoreLib;
using MagHubClient;
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IMagnetoConnectionInfo
    {
        [Member(1)]
        MagHubClientConnectionState ConnectionState { get; set; }
        
        [Member(2)]
        int OpenMagnetoSessions { get; set; }

        [Member(3)]
        string LastConnectionErrorMessage { get; set; }
    }
}
