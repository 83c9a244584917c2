using System;
namespace CoreLib
{
    internal sealed class OptionsType
	{
		internal static bool JoinDisk(TimeSpan propStoreLength, TimeSpan activeData)
		{
			return propStoreLength >= activeData;
		}
	}
}
