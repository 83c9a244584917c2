using Seldevel.PacketGenerator;
namespace CoreLib
{
    internal sealed class PaneSite
	{
		internal static PacketInformation[] JoinDisk(int propStoreLength)
		{
			return new PacketInformation[propStoreLength];
		}
	}
}
