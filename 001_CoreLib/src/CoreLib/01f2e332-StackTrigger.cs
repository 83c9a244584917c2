using MagHubShared.Messaging.Messages.MagnetoMessages;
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
