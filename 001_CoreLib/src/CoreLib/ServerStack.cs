using System;
namespace CoreLib
{
    internal sealed class ServerStack
	{
		internal static bool JoinDisk(Uri propStoreLength, Uri activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
