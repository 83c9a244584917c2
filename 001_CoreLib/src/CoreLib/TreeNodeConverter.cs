using System;
namespace CoreLib
{
    internal sealed class TreeNodeConverter
	{
		internal static bool JoinDisk(TimeSpan propStoreLength, TimeSpan activeData)
		{
			return propStoreLength < activeData;
		}
	}
}
