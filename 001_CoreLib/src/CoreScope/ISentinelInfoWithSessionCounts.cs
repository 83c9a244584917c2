/*
 * Remoting contract bundling a ClientSentinelInfo with counts of all sessions and of associated
 * sessions.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface ISentinelInfoWithSessionCounts  
    {
        [Member(1)]
        int AllSessions { get; set; }
        [Member(2)]
        int AssociatedSessions { get; set; }
        [Member(3)]
        ClientSentinelInfo Info { get; set; }
    }
}
