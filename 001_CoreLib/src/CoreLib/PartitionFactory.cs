using System;
namespace CoreLib
{
    internal sealed class PartitionFactory
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(object[]).TypeHandle;
		}
	}
}
