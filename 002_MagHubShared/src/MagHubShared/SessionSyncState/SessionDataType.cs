/*
 * Gives each kind of session data a byte code from 2 to 6, so no member has the value 0 or 1.
 */
namespace MagHubShared.SessionSyncState
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public enum SessionDataType:byte
    {
        Route = 2,
        SampleSet = 3,
        Host = 4,
        CommentUpdate = 5,
        ExceptionBundle = 6
    }
}
