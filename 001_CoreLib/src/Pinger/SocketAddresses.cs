using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CoreLib
{
	/// <summary>sockaddr_in of the BSD libc (sin_len, sin_family bytes) that NativeSockets passes when UseLibc.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MemoryConverter : PaneTree
	{
		public static int propStoreLength = Marshal.SizeOf(typeof(MemoryConverter));

		public byte length;
		public byte family;
		public ushort port;
		public uint address;
		public ulong zero;

		public MemoryConverter(IPAddress address)
		{
			length = (byte)propStoreLength;
			family = (byte)AddressFamily.InterNetwork;
			port = 0;
			this.address = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
			zero = 0;
		}

		public IPAddress JoinDisk()
		{
			return new IPAddress(address);
		}

		public ushort RemoveAspect()
		{
			return (ushort)IPAddress.NetworkToHostOrder((short)port);
		}
	}

	/// <summary>sockaddr_in of Winsock (16-bit sin_family) that NativeSockets passes on Windows.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MenuItemTree : PaneTree
	{
		public static int propStoreLength = Marshal.SizeOf(typeof(MenuItemTree));

		public ushort family;
		public ushort port;
		public uint address;
		public ulong zero;

		public MenuItemTree(IPAddress address)
		{
			family = (ushort)AddressFamily.InterNetwork;
			port = 0;
			this.address = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
			zero = 0;
		}

		public IPAddress JoinDisk()
		{
			return new IPAddress(address);
		}

		public ushort RemoveAspect()
		{
			return (ushort)IPAddress.NetworkToHostOrder((short)port);
		}
	}

	/// <summary>sockaddr_in6 of the BSD libc (sin6_len, sin6_family bytes; AF_INET6 = 30).</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct PathTable : PaneTree
	{
		public static int propStoreLength = Marshal.SizeOf(typeof(PathTable));

		public byte length;
		public byte family;
		public ushort port;
		public uint flowInfo;
		public fixed byte address[16];
		public uint scopeId;

		public PathTable(IPAddress address)
		{
			length = (byte)propStoreLength;
			family = 30;
			port = 0;
			flowInfo = 0;
			byte[] bytes = address.GetAddressBytes();
			for (int i = 0; i < 16; i++)
			{
				this.address[i] = bytes[i];
			}
			scopeId = (uint)address.ScopeId;
		}

		public IPAddress JoinDisk()
		{
			byte[] bytes = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				bytes[i] = address[i];
			}
			return new IPAddress(bytes, scopeId);
		}

		public ushort RemoveAspect()
		{
			return (ushort)IPAddress.NetworkToHostOrder((short)port);
		}
	}

	/// <summary>sockaddr_in6 of Winsock (16-bit sin6_family, AF_INET6 = 23).</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct VectorResolver : PaneTree
	{
		public static int propStoreLength = Marshal.SizeOf(typeof(VectorResolver));

		public ushort family;
		public ushort port;
		public uint flowInfo;
		public fixed byte address[16];
		public uint scopeId;

		public VectorResolver(IPAddress address)
		{
			family = (ushort)AddressFamily.InterNetworkV6;
			port = 0;
			flowInfo = 0;
			byte[] bytes = address.GetAddressBytes();
			for (int i = 0; i < 16; i++)
			{
				this.address[i] = bytes[i];
			}
			scopeId = (uint)address.ScopeId;
		}

		public IPAddress JoinDisk()
		{
			byte[] bytes = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				bytes[i] = address[i];
			}
			return new IPAddress(bytes, scopeId);
		}

		public ushort RemoveAspect()
		{
			return (ushort)IPAddress.NetworkToHostOrder((short)port);
		}
	}
}
