/*
 * Remoting contract pairing a collector ID with its session ID;
 * IPingServer.GetCollectorSessionData returns arrays of these.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface ICollectorSessionData
    {
        [Member(1)]
        string CollectorID { get; set; }
        [Member(2)]
        string SessionID { get; set; }
    }
}
