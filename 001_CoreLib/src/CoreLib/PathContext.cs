using System;
namespace CoreLib
{
    internal sealed class PathContext
	{
		internal static nuint JoinDisk(Exception[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
