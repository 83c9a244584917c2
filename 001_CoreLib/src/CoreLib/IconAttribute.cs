using System;
using Seldevel.Persistence;
namespace CoreLib
{
    internal sealed class IconAttribute
	{
		internal static bool JoinDisk(Version propStoreLength, Version activeData)
		{
			return propStoreLength < activeData;
		}
	}
}
