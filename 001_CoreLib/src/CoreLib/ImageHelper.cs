using TElementSet = System.Runtime.CompilerServices.TaskAwaiter<MagHubShared.SentinelInfo>;
namespace CoreLib
{
    internal sealed class ImageHelper
	{
		internal static void JoinDisk(ref TElementSet propStoreLength)
		{
			propStoreLength = default(TElementSet);
		}
	}
}
