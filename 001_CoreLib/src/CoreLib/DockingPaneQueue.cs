using Seldevel.PacketGenerator;
namespace CoreLib
{
    internal sealed class DockingPaneQueue
	{
		internal static nuint JoinDisk(PacketInformation[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
