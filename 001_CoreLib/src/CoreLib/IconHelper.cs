using MagHubShared.Messaging.Messages.SentinelMessages;
namespace CoreLib
{
    internal sealed class IconHelper
	{
		internal static RouteMessageData[] JoinDisk(int propStoreLength)
		{
			return new RouteMessageData[propStoreLength];
		}
	}
}
