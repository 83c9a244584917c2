/*
 * Gives sentinel message data a read-only long object ID.
 */
namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public interface ISentinelMessageIncrementingData
    {
        long ObjectID { get; }
    }
}
