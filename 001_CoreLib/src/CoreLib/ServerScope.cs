using NGraphics;
namespace CoreLib
{
    internal sealed class ServerScope
	{
		internal static void JoinDisk(ref Size propStoreLength)
		{
			propStoreLength = default(Size);
		}
	}
}
