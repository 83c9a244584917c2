using System;
using MagHubClient;
namespace CoreLib
{
    internal sealed class NodeTable
	{
		internal static Action<SentinelClient> JoinDisk(object propStoreLength)
		{
			return (Action<SentinelClient>)propStoreLength;
		}
	}
}
