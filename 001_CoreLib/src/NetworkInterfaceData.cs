/*
 * Wraps a network interface and its unicast addresses. It keeps the first IPv4 and first IPv6
 * address found, and these decide which address families the interface supports. A shared instance
 * built by the parameterless constructor stands for automatic choice, with an empty ID.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Seldevel.PacketGenerator
{
	public class NetworkInterfaceData : CoreLib.StubTree
	{
		/// <summary>
		/// Only AutomaticNetworkInterface uses this. NetworkInterface, IPAddresses and both first
		/// addresses stay null, and both Supports flags are false.
		/// </summary>
		NetworkInterfaceData ()
		{
			DisplayName = "Automatic";
			ID = "";
		}

		/// <summary> An interface with its usable addresses; its display name is the connection name when one is known. </summary>
		public NetworkInterfaceData (NetworkInterface networkInterface, UnicastIPAddressInformation[] addresses, System.Collections.Generic.Dictionary<string, string> connectionNames)
		{
			NetworkInterface = networkInterface;
			IPAddresses = addresses;
			ID = networkInterface.Id;
			string connectionName;
			// A connection name keyed by the interface Id takes priority. A null dictionary or a
			// missing key falls back to the interface's own Name.
			DisplayName = connectionNames != null && connectionNames.TryGetValue (networkInterface.Id, out connectionName) ? connectionName : networkInterface.Name;
			// Addresses are scanned in array order and only the first of each family is kept. For
			// example, [v6 a, v4 b, v4 c] yields v4 b and v6 a.
			foreach (UnicastIPAddressInformation address in addresses) {
				if (address.Address.AddressFamily == AddressFamily.InterNetwork && FirstIPv4Address == null)
					FirstIPv4Address = address.Address;
				if (address.Address.AddressFamily == AddressFamily.InterNetworkV6 && FirstIPv6Address == null)
					FirstIPv6Address = address.Address;
			}
			SupportsIPv4 = FirstIPv4Address != null;
			SupportsIPv6 = FirstIPv6Address != null;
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
