using System;
namespace CoreLib
{
    internal sealed class FormSet
	{
		internal static TimeSpan JoinDisk(TimeSpan propStoreLength, TimeSpan activeData)
		{
			return propStoreLength - activeData;
		}
	}
}
