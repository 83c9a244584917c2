namespace MagHubShared.SessionSyncState
{
    /// <summary> The last IDs of a sentinel session's data a Magneto controller holds. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class MagnetoSessionSyncState : ISessionSyncState
    {
        public long LastHostUpdateID { get; set; }
        public long LastRouteID { get; set; }
        public long LastSampleSetID { get; set; }
        public long LastCommentUpdateID { get; set; }
        public long LastExceptionBundleID { get; set; }
    }
}
