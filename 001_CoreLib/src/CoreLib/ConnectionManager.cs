using System;
namespace CoreLib
{
    internal sealed class ConnectionManager
	{
		internal static DateTime JoinDisk(DateTime propStoreLength, TimeSpan activeData)
		{
			return propStoreLength - activeData;
		}
	}
}
