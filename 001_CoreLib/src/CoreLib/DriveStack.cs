using MagHubShared.Messaging.Messages.ClientMessages;
namespace CoreLib
{
    internal sealed class DriveStack
	{
		internal static PauseMessage JoinDisk(object propStoreLength)
		{
			return propStoreLength as PauseMessage;
		}
	}
}
