using THeartbeat = System.Runtime.CompilerServices.TaskAwaiter<byte[]>;
namespace CoreLib
{
    internal sealed class MenuToken
	{
		internal static void JoinDisk(ref THeartbeat propStoreLength)
		{
			propStoreLength = default(THeartbeat);
		}
	}
}
