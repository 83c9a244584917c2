using MagHubShared.Messaging.Messages.SentinelMessages;
namespace CoreLib
{
    internal sealed class FormService
	{
		internal static SampleSetMessageData JoinDisk(object propStoreLength)
		{
			return propStoreLength as SampleSetMessageData;
		}
	}
}
