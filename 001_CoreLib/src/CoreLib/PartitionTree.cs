using System;
using System.Diagnostics;
namespace CoreLib
{
    internal sealed class PartitionTree
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(Process).TypeHandle;
		}
	}
}
