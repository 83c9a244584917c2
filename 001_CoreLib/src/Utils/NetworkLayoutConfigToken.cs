using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Utils
{
    /// <summary>
    /// An IP address mask (alert host masks). Text forms: one address ("10.0.0.1", "fe80::1"), a prefix
    /// ("192.168.0.0/16", "2001:db8::/32"), or an IPv4 address with wildcard octets ("192.168.*.*", "10.*",
    /// "*"; octets left out count as "*"). ToString gives back the text it was parsed from.
    /// </summary>
    public class NetworkLayoutConfigToken
    {
        private readonly string text;
        private readonly byte[] network;
        private readonly byte[] mask;

        private NetworkLayoutConfigToken(string text, byte[] network, byte[] mask)
        {
            this.text = text;
            this.network = network;
            this.mask = mask;
            for (int i = 0; i < network.Length; i++)
                network[i] &= mask[i];
        }

        /// <summary>Parses a mask (FormatException when the text is none of the forms).</summary>
        public static NetworkLayoutConfigToken OpenStub(string value)
        {
            string text = (value ?? string.Empty).Trim();
            int slash = text.IndexOf('/');
            if (slash >= 0)
            {
                IPAddress address = IPAddress.Parse(text.Substring(0, slash).Trim());
                byte[] bytes = address.GetAddressBytes();
                int prefix = int.Parse(text.Substring(slash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
                if (prefix > bytes.Length * 8)
                    throw new FormatException(text);
                return new NetworkLayoutConfigToken(text, bytes, PrefixMask(bytes.Length, prefix));
            }
            if (text.IndexOf('*') >= 0)
            {
                string[] parts = text.Split('.');
                if (parts.Length > 4)
                    throw new FormatException(text);
                byte[] bytes = new byte[4];
                byte[] mask = new byte[4];
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i].Trim();
                    if (part == "*")
                        continue;
                    bytes[i] = byte.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture);
                    mask[i] = 0xFF;
                }
                return new NetworkLayoutConfigToken(text, bytes, mask);
            }
            byte[] single = IPAddress.Parse(text).GetAddressBytes();
            return new NetworkLayoutConfigToken(text, single, PrefixMask(single.Length, single.Length * 8));
        }

        /// <summary>True when the address lies inside the mask.</summary>
        public bool Allocate(IPAddress address)
        {
            if (address == null)
                return false;
            if (address.IsIPv4MappedToIPv6 && network.Length == 4)
                address = address.MapToIPv4();
            byte[] bytes = address.GetAddressBytes();
            if (bytes.Length != network.Length)
                return false;
            for (int i = 0; i < bytes.Length; i++)
            {
                if ((bytes[i] & mask[i]) != network[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The host addresses of the IPv4 subnet of the address whose host part has hostBits bits, without the
        /// subnet and broadcast addresses when there are any (nothing for IPv6).
        /// </summary>
        public static IEnumerable<IPAddress> RemoveAspect(IPAddress address, int hostBits)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork || hostBits < 0 || hostBits > 32)
                yield break;
            byte[] bytes = address.GetAddressBytes();
            uint value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            ulong size = 1UL << hostBits;
            uint first = (uint)(value & ~(size - 1));
            ulong start = size > 2 ? 1UL : 0UL;
            ulong end = size > 2 ? size - 1 : size;
            for (ulong i = start; i < end; i++)
            {
                uint host = (uint)(first + i);
                yield return new IPAddress(new[] { (byte)(host >> 24), (byte)(host >> 16), (byte)(host >> 8), (byte)host });
            }
        }

        public override string ToString()
        {
            return text;
        }

        private static byte[] PrefixMask(int length, int prefix)
        {
            byte[] mask = new byte[length];
            for (int i = 0; i < length; i++)
            {
                int bits = Math.Min(8, Math.Max(0, prefix - i * 8));
                mask[i] = (byte)(0xFF00 >> bits);
            }
            return mask;
        }
    }
}
