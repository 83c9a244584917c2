using System;
namespace CoreLib
{
    internal sealed class NetworkStream
	{
		internal static void JoinDisk(ref Guid? propStoreLength)
		{
			propStoreLength = default(Guid?);
		}
	}
}
