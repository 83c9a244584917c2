using System;
namespace CoreLib
{
    internal sealed class NetworkSite
	{
		internal static Action<MethodQueue> JoinDisk(object propStoreLength)
		{
			return (Action<MethodQueue>)propStoreLength;
		}
	}
}
