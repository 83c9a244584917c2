/*
 * Marks a message as addressed to one sentinel through a settable long ID.
 */
namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public interface IMagnetoMessageForSentinel 
    {
        long SentinelID { get; set; }
    }
}
