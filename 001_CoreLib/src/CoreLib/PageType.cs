using System;
using System.Diagnostics;
namespace CoreLib
{
    internal sealed class PageType
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(StackTrace).TypeHandle;
		}
	}
}
