using MagHubShared.Messaging.Messages.SentinelMessages;
namespace CoreLib
{
    internal sealed class PathStream
	{
		internal static CommentMessageData[] JoinDisk(int propStoreLength)
		{
			return new CommentMessageData[propStoreLength];
		}
	}
}
