namespace MagHubShared.SessionSyncState
{
    /// <summary> The last IDs of a sentinel session's data, to sync from. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class SentinelSessionSyncState : ISessionSyncState
    {
        public long LastHostUpdateID { get; set; }
        public long LastRouteID { get; set; }
        public long LastSampleSetID { get; set; }
        public long LastCommentUpdateID { get; set; }
        public long LastExceptionBundleID { get; set; }
    }
}
