/*
 * Marks a message as tied to one session through a settable long ID.
 */
namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public interface IMagnetoMessageForSession
    {
        long SessionID { get; set; }
    }
}
