using System;
namespace CoreLib
{
    internal sealed class DatabaseLoader
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(TimeSpan).TypeHandle;
		}
	}
}
