using System;

namespace CoreLib
{
	/// <summary>
	/// ICMP and ICMPv6 message types and echo messages, as written on the wire.
	/// </summary>
	public static class XmlFileType
	{
		/// <summary> ICMP (IPv4) message types. </summary>
		public enum LineToken : byte
		{
			propStoreLength = 0,      // echo reply
			logMap = 3,               // destination unreachable
			versionAvailable = 4,     // source quench
			generatorCollection = 5,  // redirect
			activeData = 8,           // echo request
			parentOutput = 11,        // time exceeded
			wrapperInitialized = 12,  // parameter problem
			firstContainer = 13,      // timestamp
			sessionCache = 14,        // timestamp reply
			childUri = 15,            // information request
			activeCancel = 16,        // information reply
			colorCollection = 30      // traceroute
		}

		/// <summary> ICMPv6 message types. </summary>
		public enum PcitureLoader : byte
		{
			firstContainer = 3,       // time exceeded
			childUri = 128,           // echo request
			activeCancel = 129        // echo reply
		}

		/// <summary> An ICMP echo message. </summary>
		public class DomainSite
		{
			public LineToken propStoreLength;
			public byte bov;
			public ushort bow;
			public ushort activeData;
			public byte[] box = new byte[0];

			public byte[] JoinDisk()
			{
				return XmlFileCollection.Allocate((byte)propStoreLength, bov, bow, activeData, box);
			}
		}

		/// <summary> An ICMPv6 echo message. </summary>
		public class FunctionOptions
		{
			public PcitureLoader propStoreLength;
			public byte bos;
			public ushort activeData;
			public ushort firstContainer;
			public byte[] bou = new byte[0];

			public byte[] JoinDisk()
			{
				return XmlFileCollection.Allocate((byte)propStoreLength, bos, activeData, firstContainer, bou);
			}
		}
	}

	public static class XmlFileCollection
	{
		/// <summary> A payload of the given size, filled with the cargo repeated (spaces without cargo). </summary>
		public static byte[] RemoveAspect(int size, byte[] cargo)
		{
			byte[] payload = new byte[Math.Max(0, size)];
			for (int i = 0; i < payload.Length; i++)
				payload[i] = cargo != null && cargo.Length > 0 ? cargo[i % cargo.Length] : (byte)32;
			return payload;
		}

		/// <summary>
		/// Type, code, checksum, identifier and sequence (in host order, as the receivers read them), then the payload.
		/// </summary>
		internal static byte[] Allocate(byte type, byte code, ushort identifier, ushort sequence, byte[] payload)
		{
			payload = payload ?? new byte[0];
			byte[] message = new byte[8 + payload.Length];
			message[0] = type;
			message[1] = code;
			BitConverter.GetBytes(identifier).CopyTo(message, 4);
			BitConverter.GetBytes(sequence).CopyTo(message, 6);
			payload.CopyTo(message, 8);

			uint sum = 0;
			for (int i = 0; i < message.Length; i += 2)
				sum += (uint)((message[i] << 8) | (i + 1 < message.Length ? message[i + 1] : 0));
			while ((sum >> 16) != 0)
				sum = (sum & 0xFFFF) + (sum >> 16);
			ushort checksum = (ushort)~sum;
			message[2] = (byte)(checksum >> 8);
			message[3] = (byte)checksum;
			return message;
		}
	}
}
