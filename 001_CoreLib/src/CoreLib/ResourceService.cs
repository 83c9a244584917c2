using System;
namespace CoreLib
{
    internal sealed class ResourceService
	{
		internal static bool JoinDisk(Version propStoreLength, Version activeData)
		{
			return propStoreLength > activeData;
		}
	}
}
