using MagHubShared.Messaging.Messages.ClientMessages;
namespace CoreLib
{
    internal sealed class MenuItemInvoker
	{
		internal static CloseMessage JoinDisk(object propStoreLength)
		{
			return propStoreLength as CloseMessage;
		}
	}
}
