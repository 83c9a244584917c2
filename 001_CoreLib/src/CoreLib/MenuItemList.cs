using System;
namespace CoreLib
{
    internal sealed class MenuItemList
	{
		internal static Action<string, int> JoinDisk(object propStoreLength)
		{
			return (Action<string, int>)propStoreLength;
		}
	}
}
