/*
 * Byte trace states where Running is 0, so a default value reads as Running.
 */
namespace MagHubShared.SessionSyncState
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public enum TraceStatusEnum:byte
    {
        Running = 0,
        Paused = 1,
        AdminPause = 2
    }
}
