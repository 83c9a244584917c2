using System;
namespace CoreLib
{
    internal sealed class ProjectDesigner
	{
		internal static bool JoinDisk(TimeSpan propStoreLength, TimeSpan activeData)
		{
			return propStoreLength == activeData;
		}
	}
}
