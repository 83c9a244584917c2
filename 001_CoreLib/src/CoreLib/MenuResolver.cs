using System;
namespace CoreLib
{
    internal sealed class MenuResolver
	{
		internal static bool JoinDisk(Type propStoreLength, Type activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
