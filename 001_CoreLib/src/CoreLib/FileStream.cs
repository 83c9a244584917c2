using System;
namespace CoreLib
{
    internal sealed class FileStream
	{
		internal static bool JoinDisk(TimeSpan propStoreLength, TimeSpan activeData)
		{
			return propStoreLength > activeData;
		}
	}
}
