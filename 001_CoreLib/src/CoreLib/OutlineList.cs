using System;
using ExceptionSubmitted = System.Exception;
namespace CoreLib
{
    internal sealed class OutlineList
	{
		internal static ExceptionSubmitted JoinDisk(object propStoreLength)
		{
			return propStoreLength as Exception;
		}
	}
}
