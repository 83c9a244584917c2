using System;
namespace CoreLib
{
    internal sealed class PageFactory
	{
		internal static bool JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength == activeData;
		}
	}
}
