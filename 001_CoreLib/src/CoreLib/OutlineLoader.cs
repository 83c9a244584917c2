using System.Runtime.CompilerServices;
namespace CoreLib
{
    internal sealed class OutlineLoader
	{
		internal static void JoinDisk(ref MenuItemTree propStoreLength)
		{
			propStoreLength = default(MenuItemTree);
		}
	}
}
