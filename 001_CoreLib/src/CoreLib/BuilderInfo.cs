using System;
namespace CoreLib
{
    internal sealed class BuilderInfo
	{
		internal static TimeSpan JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength - activeData;
		}
	}
}
