using System;
namespace CoreLib
{
    internal sealed class ActionSet
	{
		internal static bool JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength >= activeData;
		}
	}
}
