using MagHubClient;
using Remoting;

namespace Seldevel.Model
{
    /// <summary> The state of the service's Sentinel (agent) connection to the cloud hub. </summary>
    [ConstructClass(ConstructType.Serialized)]
    public class SentinelConnectionInfo : ISentinelConnectionInfo
    {
        public MagHubClientConnectionState ConnectionState { get; set; }
        public int OpenSentinelSessions { get; set; }
        public string LastConnectionErrorMessage { get; set; }
    }

    /// <summary> The state of the service's Magneto (controller) connection to the cloud hub. </summary>
    [ConstructClass(ConstructType.Serialized)]
    public class MagnetoConnectionInfo : IMagnetoConnectionInfo
    {
        public MagHubClientConnectionState ConnectionState { get; set; }
        public int OpenMagnetoSessions { get; set; }
        public string LastConnectionErrorMessage { get; set; }
    }
}
