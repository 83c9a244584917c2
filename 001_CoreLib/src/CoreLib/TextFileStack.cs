using System;
namespace CoreLib
{
    internal sealed class TextFileStack
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(decimal).TypeHandle;
		}
	}
}
