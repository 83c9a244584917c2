using System;
namespace CoreLib
{
    internal sealed class ProcessCollection
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(short).TypeHandle;
		}
	}
}
