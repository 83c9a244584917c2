using System;
using System.Collections.Generic;
namespace CoreLib
{
    internal sealed class PartitionContext
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(List<string>).TypeHandle;
		}
	}
}
