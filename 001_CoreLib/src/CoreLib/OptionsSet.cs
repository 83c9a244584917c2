using System;
namespace CoreLib
{
    internal sealed class OptionsSet
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(DiskQueue).TypeHandle;
		}
	}
}
