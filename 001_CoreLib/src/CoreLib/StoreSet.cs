using System;
namespace CoreLib
{
    internal sealed class StoreSet
	{
		internal static bool JoinDisk(Type propStoreLength, Type activeData)
		{
			return propStoreLength == activeData;
		}
	}
}
