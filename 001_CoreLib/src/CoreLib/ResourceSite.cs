using System;
namespace CoreLib
{
    internal sealed class ResourceSite
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(AggregateException).TypeHandle;
		}
	}
}
