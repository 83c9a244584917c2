/*
 * Resolves an IP address to a host name through the Winsock GetNameInfoW call, and a host name to
 * addresses through Dns, filtered by address family. Winsock is started lazily before the first
 * reverse lookup, and a volatile flag lets later calls skip the lock. A shared instance is exposed
 * through a static field.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace CoreLib
{
	public class TextFileAttribute : PartitionConverter, MemoryEditor, IDisposable
	{
		#region native interface

		[Flags]
		private enum NameInfoFlags
		{
			NI_NUMERICHOST = 1,
			NI_NUMERICSERV = 2,
			NI_NOFQDN = 4,
			NI_NAMEREQD = 8,
			NI_DGRAM = 16,
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct WsaData
		{
			internal short version;
			internal short highVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			internal string description;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
			internal string systemStatus;
			internal short maxSockets;
			internal short maxUdpDatagram;
			internal nint vendorInfo;
		}

		[DllImport("ws2_32.dll", EntryPoint = "GetNameInfoW", CharSet = CharSet.Unicode, SetLastError = true, ThrowOnUnmappableChar = true, BestFitMapping = false)]
		private static extern SocketError GetNameInfo([In] byte[] socketAddress, [In] int socketAddressSize, [Out] StringBuilder hostName, [In] int hostNameSize, [Out] StringBuilder serviceName, [In] int serviceNameSize, [In] int flags);

		[DllImport("ws2_32.dll", EntryPoint = "WSAStartup", CharSet = CharSet.Ansi, SetLastError = true, ThrowOnUnmappableChar = true, BestFitMapping = false)]
		private static extern SocketError WsaStartup([In] short versionRequested, out WsaData wsaData);

		#endregion
		public static readonly TextFileAttribute propStoreLength = new TextFileAttribute();

		private static bool winsockStarted;
		private static object winsockLock = new object();

		private static void EnsureWinsockStarted()
		{
			// The flag is read without locking so that calls after a successful startup skip the
			// lock. It is set only after WSAStartup succeeds, so a failed startup throws and the
			// next call tries again.
			if (!Volatile.Read(ref winsockStarted))
			{
				lock (winsockLock)
				{
					WsaData wsaData = new WsaData();
					var startupError = WsaStartup(514, out wsaData);
					if (startupError != SocketError.Success)
					{
						throw new Exception("WSAStartup:" + startupError);
					}
					Volatile.Write(ref winsockStarted, true);
				}
			}
		}

		public string UpdateFunction(IPAddress address, bool throwIfError)
		{
			PcitureSettings.JoinDisk();
			EnsureWinsockStarted();
			// Only the address part matters to the name lookup. The serialized sockaddr is copied
			// byte by byte into an array that the native call can take.
			SocketAddress socketAddress = new IPEndPoint(address, 0).Serialize();
			var hostName = new StringBuilder(1024 + 1);
			// With NI_NOFQDN, getnameinfo returns only the host part of the name for local hosts.
			int flags = (int)NameInfoFlags.NI_NOFQDN;
			var addressBytes = new byte[socketAddress.Size];
			for (int i = 0; i < socketAddress.Size; ++i)
			{
				addressBytes[i] = socketAddress[i];
			}
			// No service name is requested, so the service buffer is null with size 0.
			var lookupError = GetNameInfo(addressBytes, socketAddress.Size, hostName, hostName.Capacity, null, 0, flags);
			if (lookupError != SocketError.Success)
			{
				if (throwIfError)
				{
					throw new Exception("GetNameInfoW:" + lookupError);
				}
				return null;
			}
			return hostName.ToString();
		}

		public IPAddress[] RemoveAspect(string hostName, AddressFamily addressFamily)
		{
			// AddressFamily.Unspecified keeps every address; any other family keeps only the
			// matching ones.
			return Dns.GetHostAddresses(hostName).Where(c => c.AddressFamily == addressFamily ||
				addressFamily == AddressFamily.Unspecified).ToArray();
		}

		public string[] JoinDisk(IPAddress address, bool throwIfError)
		{
			// The single element is null when the lookup fails and throwIfError is false.
			var names = new string[1] { UpdateFunction(address, throwIfError) };
			return names;
		}

		public void Dispose()
		{
		}
	}
}
