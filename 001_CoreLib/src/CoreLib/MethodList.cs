using System;
namespace CoreLib
{
    internal sealed class MethodList
	{
		internal static Type[] JoinDisk(int propStoreLength)
		{
			return new Type[propStoreLength];
		}
	}
}
