using MagHubShared.Messaging.Messages.SentinelMessages;
namespace CoreLib
{
    internal sealed class IconLayout
	{

		internal static BatchUpdateMessage JoinDisk(object propStoreLength)
		{
			return propStoreLength as BatchUpdateMessage;
		}
	}
}
