/*
 * Stores the last ID reached for each of five kinds of session data, as settable long values.
 */
namespace MagHubShared.SessionSyncState
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public interface ISessionSyncState
    {
         long LastHostUpdateID { get; set; }
         long LastRouteID { get; set; }
         long LastSampleSetID { get; set; }
         long LastCommentUpdateID { get; set; }
         long LastExceptionBundleID { get; set; }
    }
}
