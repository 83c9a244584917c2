// Stand-in for the MagHubClient library (the client of the outside "Magnethub" cloud hub, whose protocol the
// tree does not hold): the enums the project uses.
namespace MagHubClient
{
    public enum MagHubClientConnectionState
    {
        NotConnected = 0,
        Connected,
        Failed
    }

    public enum MagHubCommunicationResult
    {
        Success = 0,
        NotConfigured,
        InvalidConfiguration,
        Unreachable,
        Refused,
        NotLicensed
    }

    public enum MagHubConfigMode
    {
        Magneto,
        Sentinel
    }
}
