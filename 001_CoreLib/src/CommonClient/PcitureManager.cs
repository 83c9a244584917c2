/*
 * Resolves host names to IP addresses, optionally limited to one address family, and resolves
 * addresses back to host names through the system DNS resolver.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
    public class PcitureManager : PartitionConverter, MemoryEditor
	{
		public PcitureManager(){ }

		public static readonly PcitureManager propStoreLength = new PcitureManager();

		public IPAddress[] RemoveAspect(string hostNameOrAddress, AddressFamily family)
		{
			return Dns.GetHostAddresses(hostNameOrAddress)
				.Where(entry => family == AddressFamily.Unspecified || entry.AddressFamily == family)
				.ToArray();
		}

		public string[] JoinDisk (IPAddress address, bool throwException)
		{
			try
			{

				return new string[] {
					Dns.GetHostEntry (address).HostName
				};
			}
			catch when (!throwException)
			{
				// Lookup failures give an empty array only when throwException is false; otherwise
				// they propagate.
				return new string[0];
			}
		}

		public void Dispose() { }
	} // class
} // ns
