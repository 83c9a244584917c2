using Seldevel.PacketGenerator;
namespace CoreLib
{
    internal sealed class TemplateSite
	{
		internal static nuint JoinDisk(NetworkInterfaceData[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
