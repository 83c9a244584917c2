using System;
namespace CoreLib
{
    internal sealed class ViewScope
	{
		internal static void JoinDisk(ref DateTime propStoreLength)
		{
			propStoreLength = default(DateTime);
		}
	}
}
