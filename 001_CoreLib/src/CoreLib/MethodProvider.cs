using System;
namespace CoreLib
{
    internal sealed class MethodProvider
	{
		internal static bool JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength < activeData;
		}
	}
}
