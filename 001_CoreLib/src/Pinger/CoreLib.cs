/*
 * Wraps raw socket calls for ICMP and ICMPv6 traffic, going to ws2_32 on one branch and libc on
 * the other, and tracks the host's network interfaces. NativeSockets binds each socket function
 * twice and routes calls through flags read once at type load. The thin wrappers test only
 * IsWindows, while the address-carrying and ICMP helpers test UseLibc first, then IsWindows, and
 * otherwise throw PlatformNotSupportedException. Callers get a handle from CreateIcmpSocket or
 * CreateIcmpV6Socket, then use SendTo, ReceiveFrom and CloseSocket on it. NetworkInterfaceMonitor
 * keeps a locked cache of interface data keyed by interface id and rebuilds it on network-change
 * events, and NetworkInterfaceExtensions builds that data from an interface's IPv4 and IPv6
 * unicast addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Seldevel.PacketGenerator;
namespace CoreLib
{
	/// <summary>
	/// Every extern sets SetLastError, so after a failing call the native error code can be read
	/// with Marshal.GetLastWin32Error. Windows overloads take MenuItemTree or VectorResolver
	/// address structs and Unix ones take MemoryConverter or PathTable; SendTo and ReceiveFrom pair
	/// the first of each with IPv4 and the second with IPv6.
	/// </summary>
	public static class NativeSockets
	{
		private const string WindowsLibrary = "ws2_32";
		private const string UnixLibrary = "libc";
		/// <summary>
		/// Passed to libc in place of the managed AddressFamily.InterNetworkV6 value when
		/// TemplateQueue.OrderStub is set; see InterNetworkV6Family.
		/// </summary>
		private const int DarwinInterNetworkV6 = 30;

		[DllImport(WindowsLibrary, EntryPoint = "socket", SetLastError = true)]
		public static extern IntPtr WinSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);

		[DllImport(WindowsLibrary, EntryPoint = "socket", SetLastError = true)]
		public static extern IntPtr WinSocket(int addressFamily, int socketType, int protocolType);

		[DllImport(WindowsLibrary, EntryPoint = "setsockopt", SetLastError = true)]
		public static extern int WinSetSocketOption(IntPtr socket, SocketOptionLevel level, SocketOptionName optionName, ref int optionValue, int optionLength);

		[DllImport(WindowsLibrary, EntryPoint = "setsockopt", SetLastError = true)]
		public static extern int WinSetSocketOption(IntPtr socket, SocketOptionLevel level, int optionName, ref int optionValue, int optionLength);

		[DllImport(WindowsLibrary, EntryPoint = "setsockopt", SetLastError = true)]
		public static extern int WinSetSocketOption(IntPtr socket, int level, int optionName, ref int optionValue, int optionLength);

		[DllImport(WindowsLibrary, EntryPoint = "closesocket", SetLastError = true)]
		public static extern int WinCloseSocket(IntPtr socket);

		[DllImport(WindowsLibrary, EntryPoint = "send", SetLastError = true)]
		public static extern int WinSend(IntPtr socket, byte[] buffer, int length, int flags);

		[DllImport(WindowsLibrary, EntryPoint = "sendto", SetLastError = true)]
		public static extern int WinSendTo(IntPtr socket, byte[] buffer, int length, int flags, ref MenuItemTree address, int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "sendto", SetLastError = true)]
		public static extern int WinSendTo(IntPtr socket, byte[] buffer, int length, int flags, ref VectorResolver address, int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "recvfrom", SetLastError = true)]
		public static extern int WinReceiveFrom(IntPtr socket, byte[] buffer, int length, int flags, ref VectorResolver address, ref int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "recvfrom", SetLastError = true)]
		public static extern int WinReceiveFrom(IntPtr socket, byte[] buffer, int length, int flags, ref MenuItemTree address, ref int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "recvmsg", SetLastError = true)]
		public static extern int WinReceiveMessage(IntPtr socket, ref MenuItemEditor message, int flags);

		[DllImport(WindowsLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int WinBind(IntPtr socket, ref MenuItemTree address, ref int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int WinBind(IntPtr socket, ref MenuItemTree address, int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int WinBind(IntPtr socket, ref VectorResolver address, ref int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int WinBind(IntPtr socket, ref VectorResolver address, int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "getsockname", SetLastError = true)]
		public static extern int WinGetSocketName(IntPtr socket, ref MenuItemTree address, ref int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "getsockname", SetLastError = true)]
		public static extern int WinGetSocketName(IntPtr socket, ref VectorResolver address, ref int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "connect", SetLastError = true)]
		public static extern int WinConnect(IntPtr socket, ref MenuItemTree address, int addressLength);

		[DllImport(WindowsLibrary, EntryPoint = "connect", SetLastError = true)]
		public static extern int WinConnect(IntPtr socket, ref VectorResolver address, int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "socket", SetLastError = true)]
		public static extern IntPtr UnixSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);

		[DllImport(UnixLibrary, EntryPoint = "socket", SetLastError = true)]
		public static extern IntPtr UnixSocket(int addressFamily, int socketType, int protocolType);

		[DllImport(UnixLibrary, EntryPoint = "setsockopt", SetLastError = true)]
		public static extern int UnixSetSocketOption(IntPtr socket, SocketOptionLevel level, SocketOptionName optionName, ref int optionValue, int optionLength);

		[DllImport(UnixLibrary, EntryPoint = "setsockopt", SetLastError = true)]
		public static extern int UnixSetSocketOption(IntPtr socket, SocketOptionLevel level, int optionName, ref int optionValue, int optionLength);

		[DllImport(UnixLibrary, EntryPoint = "setsockopt", SetLastError = true)]
		public static extern int UnixSetSocketOption(IntPtr socket, int level, int optionName, ref int optionValue, int optionLength);

		[DllImport(UnixLibrary, EntryPoint = "close", SetLastError = true)]
		public static extern int UnixClose(IntPtr socket);

		[DllImport(UnixLibrary, EntryPoint = "send", SetLastError = true)]
		public static extern int UnixSend(IntPtr socket, byte[] buffer, int length, int flags);

		[DllImport(UnixLibrary, EntryPoint = "sendto", SetLastError = true)]
		public static extern int UnixSendTo(IntPtr socket, byte[] buffer, int length, int flags, ref MemoryConverter address, int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "sendto", SetLastError = true)]
		public static extern int UnixSendTo(IntPtr socket, byte[] buffer, int length, int flags, ref PathTable address, int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "recvfrom", SetLastError = true)]
		public static extern int UnixReceiveFrom(IntPtr socket, byte[] buffer, int length, int flags, ref PathTable address, ref int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "recvfrom", SetLastError = true)]
		public static extern int UnixReceiveFrom(IntPtr socket, byte[] buffer, int length, int flags, ref MemoryConverter address, ref int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "recvmsg", SetLastError = true)]
		public static extern int UnixReceiveMessage(IntPtr socket, ref MenuItemEditor message, int flags);

		[DllImport(UnixLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int UnixBind(IntPtr socket, ref MemoryConverter address, ref int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int UnixBind(IntPtr socket, ref MemoryConverter address, int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int UnixBind(IntPtr socket, ref PathTable address, ref int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "bind", SetLastError = true)]
		public static extern int UnixBind(IntPtr socket, ref PathTable address, int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "getsockname", SetLastError = true)]
		public static extern int UnixGetSocketName(IntPtr socket, ref MemoryConverter address, ref int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "getsockname", SetLastError = true)]
		public static extern int UnixGetSocketName(IntPtr socket, ref PathTable address, ref int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "connect", SetLastError = true)]
		public static extern int UnixConnect(IntPtr socket, ref MemoryConverter address, int addressLength);

		[DllImport(UnixLibrary, EntryPoint = "connect", SetLastError = true)]
		public static extern int UnixConnect(IntPtr socket, ref PathTable address, int addressLength);

		/// <summary>
		/// Returns a pointer to a native string, not a managed string, so the caller has to marshal
		/// it.
		/// </summary>
		[DllImport(UnixLibrary, EntryPoint = "strerror", SetLastError = true)]
		public static extern IntPtr UnixErrorString(int errorNumber);

		/// <summary>
		/// These three values are read once, when the type is first used, so later changes to the
		/// TemplateQueue values have no effect here.
		/// </summary>
		private static readonly bool IsWindows = TemplateQueue.JoinDisk;
		private static readonly bool UseLibc = TemplateQueue.OrderStub;
		/// <summary>
		/// Every socket made by CreateIcmpV6Socket uses this family, on both the libc and Windows
		/// branches.
		/// </summary>
		private static readonly AddressFamily InterNetworkV6Family = TemplateQueue.OrderStub ? (AddressFamily)DarwinInterNetworkV6 : AddressFamily.InterNetworkV6;

		/// <summary>
		/// Like the other thin wrappers below, this branches on IsWindows alone, so it calls libc
		/// whenever IsWindows is false, even if UseLibc is false too.
		/// </summary>
		public static IntPtr CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
		{
			if (!IsWindows)
			{
				return UnixSocket(addressFamily, socketType, protocolType);
			}
			return WinSocket(addressFamily, socketType, protocolType);
		}

		public static IntPtr CreateSocket(int addressFamily, int socketType, int protocolType)
		{
			if (!IsWindows)
			{
				return UnixSocket(addressFamily, socketType, protocolType);
			}
			return WinSocket(addressFamily, socketType, protocolType);
		}

		public static int SetSocketOption(IntPtr socket, SocketOptionLevel level, SocketOptionName optionName, ref int optionValue, int optionLength)
		{
			if (!IsWindows)
			{
				return UnixSetSocketOption(socket, level, optionName, ref optionValue, optionLength);
			}
			return WinSetSocketOption(socket, level, optionName, ref optionValue, optionLength);
		}

		public static int SetSocketOption(IntPtr socket, SocketOptionLevel level, int optionName, ref int optionValue, int optionLength)
		{
			if (!IsWindows)
			{
				return UnixSetSocketOption(socket, level, optionName, ref optionValue, optionLength);
			}
			return WinSetSocketOption(socket, level, optionName, ref optionValue, optionLength);
		}

		public static int SetSocketOption(IntPtr socket, int level, int optionName, ref int optionValue, int optionLength)
		{
			if (!IsWindows)
			{
				return UnixSetSocketOption(socket, level, optionName, ref optionValue, optionLength);
			}
			return WinSetSocketOption(socket, level, optionName, ref optionValue, optionLength);
		}

		/// <summary>
		/// Unix descriptors are released with close and Windows sockets with closesocket; the
		/// native result, 0 on success, is returned unchanged.
		/// </summary>
		public static int CloseSocket(IntPtr socket)
		{
			if (!IsWindows)
			{
				return UnixClose(socket);
			}
			return WinCloseSocket(socket);
		}

		public static int Send(IntPtr socket, byte[] buffer, int length, int flags)
		{
			if (!IsWindows)
			{
				return UnixSend(socket, buffer, length, flags);
			}
			return WinSend(socket, buffer, length, flags);
		}

		public static int ReceiveMessage(IntPtr socket, ref MenuItemEditor message, int flags)
		{
			if (!IsWindows)
			{
				return UnixReceiveMessage(socket, ref message, flags);
			}
			return WinReceiveMessage(socket, ref message, flags);
		}

		/// <summary>
		/// Reinterprets the bits as int, byte-swaps through IPAddress.HostToNetworkOrder and casts
		/// back, so no bits are lost: on a little-endian host 0x01020304 becomes 0x04030201, and on
		/// a big-endian host it is unchanged.
		/// </summary>
		public static uint HostToNetworkOrder(uint value)
		{
			return (uint)IPAddress.HostToNetworkOrder((int)value);
		}

		/// <summary>
		/// Truncates to 16 bits and returns them high byte first. BitConverter yields host order,
		/// so on a little-endian host 0x1234 gives bytes 0x34, 0x12, which the swap turns into
		/// 0x12, 0x34. A value of 0x12345 is cut to 0x2345 first.
		/// </summary>
		public static byte[] ToNetworkOrderBytes(int value)
		{
			byte[] bytes = BitConverter.GetBytes((ushort)value);
			byte[] result = ClientToken.JoinDisk(2);
			result[0] = bytes[1];
			result[1] = bytes[0];
			return result;
		}

		/// <summary>
		/// Receives one datagram into buffer and reports its sender. The length argument is what
		/// AddinHelper.JoinDisk returns for the buffer, and the sender struct is prepared by the
		/// matching JoinDisk helper before recvfrom fills it. Returns recvfrom's result unchanged,
		/// so a negative value means failure; the port and address are still read from the struct
		/// in that case.
		/// </summary>
		public static int ReceiveFrom(IntPtr socket, AddressFamily addressFamily, byte[] buffer, out IPAddress remoteAddress, out ushort remotePort)
		{
			int received;
			PaneTree source;
			MemoryConverter unixV4 = default(MemoryConverter);
			MenuItemTree winV4 = default(MenuItemTree);
			PathTable unixV6 = default(PathTable);
			VectorResolver winV6 = default(VectorResolver);
			if (addressFamily == AddressFamily.InterNetwork)
			{
				if (UseLibc)
				{
					BitmapStack.JoinDisk(ref unixV4);
					// The address length is a static field passed by reference, so the length
					// recvfrom writes back is stored in that shared field and seen by later calls.
					received = UnixReceiveFrom(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref unixV4, ref MemoryConverter.propStoreLength);
					source = (PaneTree)unixV4;
				}
				else if (IsWindows)
				{
					OutlineLoader.JoinDisk(ref winV4);
					received = WinReceiveFrom(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref winV4, ref MemoryConverter.propStoreLength);
					source = (PaneTree)winV4;
				}
				else
				{
					throw new PlatformNotSupportedException();
				}
			}
			else if (UseLibc)
			{
				// Any family but InterNetwork lands on this path, including unspecified ones, and
				// its sender is read as an IPv6 address.
				TemplateContext.JoinDisk(ref unixV6);
				received = UnixReceiveFrom(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref unixV6, ref PathTable.propStoreLength);
				source = (PaneTree)unixV6;
			}
			else if (IsWindows)
			{
				NodeLoader.JoinDisk(ref winV6);
				received = WinReceiveFrom(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref winV6, ref PathTable.propStoreLength);
				source = (PaneTree)winV6;
			}
			else
			{
				throw new PlatformNotSupportedException();
			}
			// All four platform structs are converted to PaneTree above, so the port and address
			// are extracted the same way whichever branch ran.
			remotePort = source.RemoveAspect();
			remoteAddress = source.JoinDisk();
			return received;
		}

		/// <summary>
		/// Sends buffer as one datagram to destination. The family defaults to the destination's
		/// own, so a null destination with no explicit family throws NullReferenceException.
		/// UseLibc is tested before IsWindows, so libc wins if both are set, and families other
		/// than IPv4 and IPv6 throw NotSupportedException. Returns sendto's result, negative on
		/// failure.
		/// </summary>
		public static int SendTo(IntPtr socket, byte[] buffer, IPAddress destination, AddressFamily? addressFamily = null)
		{
			AddressFamily family = addressFamily ?? destination.AddressFamily;
			if (family == AddressFamily.InterNetwork)
			{
				if (UseLibc)
				{
					MemoryConverter unixV4 = new MemoryConverter(destination);
					return UnixSendTo(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref unixV4, MemoryConverter.propStoreLength);
				}
				if (IsWindows)
				{
					MenuItemTree winV4 = new MenuItemTree(destination);
					return WinSendTo(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref winV4, MenuItemTree.propStoreLength);
				}
				throw new PlatformNotSupportedException();
			}
			if (family == AddressFamily.InterNetworkV6)
			{
				if (UseLibc)
				{
					PathTable unixV6 = new PathTable(destination);
					return UnixSendTo(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref unixV6, PathTable.propStoreLength);
				}
				if (IsWindows)
				{
					VectorResolver winV6 = new VectorResolver(destination);
					return WinSendTo(socket, buffer, (int)AddinHelper.JoinDisk(buffer), 0, ref winV6, VectorResolver.propStoreLength);
				}
				throw new PlatformNotSupportedException();
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// On the libc branch a raw socket that fails (handle -1) is retried once as a datagram
		/// socket. The retry passes Dgram, so the recursion stops after one level, and its handle
		/// is returned as is, even -1. The Windows branch has no fallback, so callers must check
		/// for -1 before use.
		/// </summary>
		public static IntPtr CreateIcmpSocket(SocketType socketType = SocketType.Raw)
		{
			IntPtr socket;
			if (UseLibc)
			{
				socket = UnixSocket(AddressFamily.InterNetwork, socketType, ProtocolType.Icmp);
				if (socketType == SocketType.Raw && socket.ToInt64() == -1L)
				{
					return CreateIcmpSocket(SocketType.Dgram);
				}
			}
			else if (IsWindows)
			{
				socket = WinSocket(AddressFamily.InterNetwork, socketType, ProtocolType.Icmp);
			}
			else
			{
				throw new PlatformNotSupportedException();
			}
			return socket;
		}

		/// <summary>
		/// Same single Dgram fallback as CreateIcmpSocket, but the family comes from
		/// InterNetworkV6Family rather than the managed enum.
		/// </summary>
		public static IntPtr CreateIcmpV6Socket(SocketType socketType = SocketType.Raw)
		{
			IntPtr socket;
			if (UseLibc)
			{
				socket = UnixSocket(InterNetworkV6Family, socketType, ProtocolType.IcmpV6);
				if (socketType == SocketType.Raw && socket.ToInt64() == -1L)
				{
					return CreateIcmpV6Socket(SocketType.Dgram);
				}
			}
			else if (IsWindows)
			{
				socket = WinSocket(InterNetworkV6Family, socketType, ProtocolType.IcmpV6);
			}
			else
			{
				throw new PlatformNotSupportedException();
			}
			return socket;
		}

		/// <summary>
		/// Maps a message type to an offset. Only the six members listed first give 20; the six in
		/// the second group give 48, the same as the default, so any other value also yields 48.
		/// </summary>
		public static short GetIcmpPayloadOffset(XmlFileType.LineToken messageType)
		{
			switch (messageType)
			{
				case XmlFileType.LineToken.propStoreLength:
				case XmlFileType.LineToken.activeData:
				case XmlFileType.LineToken.firstContainer:
				case XmlFileType.LineToken.sessionCache:
				case XmlFileType.LineToken.childUri:
				case XmlFileType.LineToken.activeCancel:
					return 20;
				case XmlFileType.LineToken.logMap:
				case XmlFileType.LineToken.versionAvailable:
				case XmlFileType.LineToken.generatorCollection:
				case XmlFileType.LineToken.wrapperInitialized:
				case XmlFileType.LineToken.parentOutput:
				case XmlFileType.LineToken.colorCollection:
					return 48;
				default:
					return 48;
			}
		}

		/// <summary>
		/// Works on the type's byte value: 1 to 4 give 48, 128 and 129 give 0, and everything else
		/// gives 48. For example, 129 returns 0, 3 returns 48 and 200 falls through to 48.
		/// </summary>
		public static short GetIcmpV6PayloadOffset(XmlFileType.PcitureLoader messageType)
		{
			byte value = (byte)messageType;
			if (value >= 1 && value <= 4)
			{
				return 48;
			}
			if (value == 128 || value == 129)
			{
				return 0;
			}
			return 48;
		}
	}

	/// <summary>
	/// Caches NetworkInterfaceData per interface id, and every access to the cache locks on the
	/// dictionary itself. The constructor subscribes to static NetworkChange events, which keep the
	/// instance reachable. It is released only after Dispose removes the handlers, and the
	/// finalizer cannot run before that.
	/// </summary>
	public class NetworkInterfaceMonitor : IDisposable
	{
		private readonly Dictionary<string, NetworkInterfaceData> cache;
		private bool disposed;
		/// <summary>
		/// Optional source of connection names for GetActiveInterfaces; when it is null,
		/// BookmarkSite._newFileMap is used instead.
		/// </summary>
		public static ConnectionNameResolver ConnectionNames;

		public NetworkInterfaceMonitor()
		{
			cache = new Dictionary<string, NetworkInterfaceData>();
			// Both events share one handler that rebuilds the cache. They can arrive on another
			// thread than the one calling GetInterface, which is why each access locks.
			NetworkChange.NetworkAddressChanged += OnNetworkChanged;
			NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
		}

		public bool IsEmpty()
		{
			lock (cache)
			{
				return cache.Count == 0;
			}
		}

		public void Clear()
		{
			lock (cache)
			{
				cache.Clear();
			}
		}

		/// <summary>
		/// Snapshots the cached entries, clears the cache, then looks each id up again through
		/// GetInterface, which now misses the cache and queries the system. GetInterface locks the
		/// same object, and Monitor locks are reentrant, so the nested lock doesn't deadlock. Only
		/// ids that were cached before are refreshed, and an entry is dropped when GetInterface
		/// returns null for it.
		/// </summary>
		private void OnNetworkChanged(object sender, EventArgs e)
		{
			lock (cache)
			{
				NetworkInterfaceData[] known = cache.Values.ToArray();
				// Clearing first makes GetInterface rebuild each entry instead of returning the
				// old one.
				cache.Clear();
				for (int i = 0; i < (int)TemplateSite.JoinDisk(known); i++)
				{
					NetworkInterfaceData data = known[i];
					NetworkInterfaceData refreshed = GetInterface(data.NetworkInterface.Id);
					if (refreshed != null)
					{
						cache[refreshed.NetworkInterface.Id] = refreshed;
					}
				}
			}
		}

		/// <summary>
		/// Returns the cached entry for id, or else scans all system interfaces for an ordinal id
		/// match, builds its data and caches it. When nothing matches it returns
		/// ImageProvider.m_networkInterfaceData without caching, so each later miss scans again. A
		/// null id makes TryGetValue throw ArgumentNullException.
		/// </summary>
		public NetworkInterfaceData GetInterface(string id)
		{
			lock (cache)
			{
				NetworkInterfaceData cached;
				if (cache.TryGetValue(id, out cached))
				{
					return cached;
				}
				NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
				for (int i = 0; i < (int)ReferenceTree.JoinDisk(interfaces); i++)
				{
					NetworkInterface networkInterface = interfaces[i];
					if (string.Equals(networkInterface.Id, id, StringComparison.Ordinal))
					{
						// Null properties and addresses make ToInterfaceData fetch them from the
						// interface, and connection names use the same fallback as
						// GetActiveInterfaces uses when no resolver is set.
						NetworkInterfaceData data = NetworkInterfaceExtensions.ToInterfaceData(networkInterface, null, null, BookmarkSite._newFileMap);
						cache[id] = data;
						return data;
					}
				}
				return ImageProvider.m_networkInterfaceData;
			}
		}

		~NetworkInterfaceMonitor()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag makes the unsubscription happen once; calls from Dispose and from the
		/// finalizer do the same work.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
				NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
				NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
			}
		}

		/// <summary>
		/// Static and independent of any cache: builds data for interfaces that are up, are not
		/// loopback, have an IPv4 or IPv6 gateway and have usable addresses. An exception for one
		/// interface goes to onError and the scan moves on; a null onError instead throws from the
		/// catch block and ends the scan.
		/// </summary>
		public static NetworkInterfaceData[] GetActiveInterfaces(Action<Exception> onError)
		{
			List<NetworkInterfaceData> result = new List<NetworkInterfaceData>();
			// Copied to a local so a reassignment of the static field between the null check and
			// the call can't change which resolver runs; it runs once per scan.
			ConnectionNameResolver resolver = ConnectionNames;
			Dictionary<string, string> connectionNames = resolver == null ? BookmarkSite._newFileMap : resolver();
			NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
			for (int i = 0; i < (int)ReferenceTree.JoinDisk(interfaces); i++)
			{
				NetworkInterface networkInterface = interfaces[i];
				try
				{
					if (networkInterface.OperationalStatus != OperationalStatus.Up)
					{
						continue;
					}
					if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					{
						continue;
					}
					IPInterfaceProperties properties = networkInterface.GetIPProperties();
					// Interfaces with no gateways, or only gateways of other families, are
					// skipped.
					if (!properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork || gateway.Address.AddressFamily == AddressFamily.InterNetworkV6))
					{
						continue;
					}
					// Computed here and handed to ToInterfaceData so the properties and addresses
					// aren't fetched a second time.
					UnicastIPAddressInformation[] addresses = properties.GetUsableAddresses();
					// An interface is added only when DiskFactory.JoinDisk gives a nonzero result
					// for its addresses.
					if ((int)DiskFactory.JoinDisk(addresses) != 0)
					{
						result.Add(networkInterface.ToInterfaceData(properties, addresses, connectionNames));
					}
				}
				catch (Exception ex)
				{
					onError(ex);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Signature for ConnectionNames; the dictionary it returns is passed through to each
		/// NetworkInterfaceData.
		/// </summary>
		public delegate Dictionary<string, string> ConnectionNameResolver();
	}

	public static class NetworkInterfaceExtensions
	{
		/// <summary>
		/// Fills in only the arguments left null, so callers that already hold properties or
		/// addresses avoid querying the interface again. connectionNames is passed on as given,
		/// null included.
		/// </summary>
		public static NetworkInterfaceData ToInterfaceData(this NetworkInterface networkInterface, IPInterfaceProperties properties = null, UnicastIPAddressInformation[] addresses = null, Dictionary<string, string> connectionNames = null)
		{
			properties = properties ?? networkInterface.GetIPProperties();
			addresses = addresses ?? properties.GetUsableAddresses();
			return new NetworkInterfaceData(networkInterface, addresses, connectionNames);
		}

		/// <summary>
		/// Keeps IPv4 and IPv6 unicast addresses and puts IPv4 first. OrderByDescending on a bool
		/// sorts true before false and is stable, so within each family the system order is kept:
		/// an IPv6, IPv4, IPv6 list becomes IPv4, IPv6, IPv6.
		/// </summary>
		public static UnicastIPAddressInformation[] GetUsableAddresses(this IPInterfaceProperties properties)
		{
			return properties.UnicastAddresses
				.Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork || address.Address.AddressFamily == AddressFamily.InterNetworkV6)
				.OrderByDescending(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
				.ToArray();
		}
	}
}
namespace Seldevel.PacketGenerator
{
	/// <summary>
	/// Both properties call CoreLib.MenuItemInfo.JoinDisk with a fixed argument on every read, so
	/// nothing is stored on the instance.
	/// </summary>
	public class DefaultNetworkInterfaceData : CoreLib.StubTree
	{
		public string ID
		{
			get { return CoreLib.MenuItemInfo.JoinDisk(36364); }
		}

		public string DisplayName
		{
			get { return CoreLib.MenuItemInfo.JoinDisk(36369); }
		}
	}
}
