using System.Runtime.CompilerServices;
using CaretakerChannel = System.Runtime.CompilerServices.TaskAwaiter<MagHubShared.Messaging.Messages.SentinelMessages.LndRequestAcceptedMessage>;
namespace CoreLib
{
    internal sealed class MenuEditor
	{
		internal static void JoinDisk(ref CaretakerChannel propStoreLength)
		{
			propStoreLength = default(CaretakerChannel);
		}
	}
}
