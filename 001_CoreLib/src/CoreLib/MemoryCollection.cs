using System;
namespace CoreLib
{
    internal sealed class MemoryCollection
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(DateTimeOffset).TypeHandle;
		}
	}
}
