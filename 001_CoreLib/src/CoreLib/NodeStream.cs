using System;
namespace CoreLib
{
    internal sealed class NodeStream
	{
		internal static Action<QueueSet> JoinDisk(object propStoreLength)
		{
			return (Action<QueueSet>)propStoreLength;
		}
	}
}
