using System;
namespace CoreLib
{
    internal sealed class StoreService
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(void).TypeHandle;
		}
	}
}
