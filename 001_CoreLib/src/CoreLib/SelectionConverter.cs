using System;
namespace CoreLib
{
    internal sealed class SelectionConverter
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(Uri).TypeHandle;
		}
	}
}
