/*
 * Remoting contract matching a sentinel's unique ID string to its online flag.
 */
namespace Seldevel.Controller{
    using Remoting;
    [Contract(1)]
    public interface IMagnetoSentinelOnlineStatusChangedArgs
    {
        [Member(1)]
        string SentinelUniqueID { get; set; }
        [Member(2)]
        bool IsOnline { get; set; }
    }
}
