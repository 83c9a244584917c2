using System;
namespace CoreLib
{
    internal sealed class MenuSet
	{
		internal static bool JoinDisk(DateTimeOffset propStoreLength, DateTimeOffset activeData)
		{
			return propStoreLength < activeData;
		}
	}
}
