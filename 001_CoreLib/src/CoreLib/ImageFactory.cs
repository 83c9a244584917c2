using System;
namespace CoreLib
{
    internal sealed class ImageFactory
	{
		internal static bool JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength > activeData;
		}
	}
}
