/*
 * Gives each sentinel message kind a byte code, numbered from 7 to 10.
 */
namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public enum SentinelMessageType: byte
    {
        BatchUpdate = 7,
        /// <summary>
        /// Counts up from 7, so CreateNewSessionResult is 8, LndRequestAccepted is 9 and LndData is
        /// 10.
        /// </summary>
        CreateNewSessionResult,
        LndRequestAccepted,
        LndData
    }
}
