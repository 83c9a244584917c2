using System;
namespace CoreLib
{
    internal sealed class ProjectProvider
	{
		internal static DateTime JoinDisk(DateTime propStoreLength, TimeSpan activeData)
		{
			return propStoreLength + activeData;
		}
	}
}
