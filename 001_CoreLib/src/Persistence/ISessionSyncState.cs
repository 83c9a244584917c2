/*
 * Sync position of one session with the hub: the hub session and sentinel IDs, the session's
 * unique ID, and the last IDs recorded for comments, exception bundles, host updates, routes and
 * sample sets.
 */
using CoreLib;
using MagHubClient;
using Remoting;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISessionSyncState
    {
        [Member(1)]
        long HubSessionID { get; set; }

        [Member(2)]
        long HubSentinelID { get; set; }

        [Member(3)]
        string SessionUniqueID { get; set; }

        [Member(4)]
        long LastCommentUpdateID { get; set; }

        [Member(5)]
        long LastExceptionBundleID { get; set; }

        [Member(6)]
        long LastHostUpdateID { get; set; }

        [Member(7)]
        long LastRouteID { get; set; }

        [Member(8)]
        long LastSampleSetID { get; set; }
    }
}
