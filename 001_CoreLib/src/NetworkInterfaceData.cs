using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Seldevel.PacketGenerator
{
	public class NetworkInterfaceData : CoreLib.StubTree
	{
		NetworkInterfaceData ()
		{
			DisplayName = "Automatic";
			ID = "";
		}

		public static readonly NetworkInterfaceData AutomaticNetworkInterface = new NetworkInterfaceData ();

		public NetworkInterface NetworkInterface { get; }

		public UnicastIPAddressInformation[] IPAddresses { get; }

		public bool SupportsIPv6 { get; }

		public bool SupportsIPv4 { get; }

		public IPAddress FirstIPv4Address { get; }

		public IPAddress FirstIPv6Address { get; }

		public string ID { get; }

		public string DisplayName { get; }
	}
}
