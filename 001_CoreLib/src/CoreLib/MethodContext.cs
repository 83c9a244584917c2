using System;
using System.Dynamic;
namespace CoreLib
{
    internal sealed class MethodContext
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(ExpandoObject).TypeHandle;
		}
	}
}
