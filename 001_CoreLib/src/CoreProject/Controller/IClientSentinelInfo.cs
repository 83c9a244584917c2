/*
 * Remoting contract describing a sentinel: display name, numeric ID, unique string ID, online flag
 * and security key.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface IClientSentinelInfo
    {
        [Member(1)]
        string Name { get; set; }
        [Member(2)]
        long ID { get; set; }
        [Member(3)]
        string UniqueID { get; set; }
        [Member(4)]
        bool IsOnline { get; set; }
        [Member(5)]
        string SecurityKey { get; set; }
    }
}
