using System;
namespace CoreLib
{
    internal sealed class AspectManager
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(DateTime).TypeHandle;
		}
	}
}
