using System;
namespace CoreLib
{
    internal sealed class PcitureStream
	{
		internal static void JoinDisk(ref ArraySegment<QueueSet> propStoreLength)
		{
			propStoreLength = default(ArraySegment<QueueSet>);
		}
	}
}
