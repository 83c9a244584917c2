/*
 * Gives each magneto message kind a byte code, starting at 1, so no member has the value 0.
 */
namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public enum MagnetoMessageType : byte
    {
        CreateNewSession = 1,
        /// <summary>
        /// Each later member counts up by one from the last, so Start is 2 and RegisteredSessions
        /// is 11.
        /// </summary>
        Start,
        Pause,
        Close,
        SetTraceInterval,
        SetSettings,
        SyncSessionRequest,
        LndRequest,
        LndStop,
        SessionSyncAck,
        RegisteredSessions
    }
}
