using System;
namespace CoreLib
{
    internal sealed class FileLayout
	{
		internal static bool JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
