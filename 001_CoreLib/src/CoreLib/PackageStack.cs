using System;
namespace CoreLib
{
    internal sealed class PackageStack
	{
		internal static void JoinDisk(ref TimeSpan propStoreLength)
		{
			propStoreLength = default(TimeSpan);
		}
	}
}
