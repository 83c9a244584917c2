namespace CoreLib
{
    internal sealed class ImageList
	{
		internal static void JoinDisk(ref System.Runtime.CompilerServices.TaskAwaiter<(int queueLength, int preStoreLength, MagHubShared.SentinelInfo researcher)> propStoreLength)
		{
			propStoreLength = default(System.Runtime.CompilerServices.TaskAwaiter<(int queueLength, int preStoreLength, MagHubShared.SentinelInfo researcher)>);
		}
	}
}
