using System;
namespace CoreLib
{
    internal sealed class PageManager
	{
		internal static bool JoinDisk(TimeSpan propStoreLength, TimeSpan activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
