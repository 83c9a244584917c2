using System;
using System.Net;
using System.Numerics;

namespace Utils
{
    /// <summary>
    /// IPAddress helpers. A host without an address (a hop that did not answer, a name not resolved yet)
    /// carries null or IPAddress.None / Any (IPv6: ::).
    /// </summary>
    public static class OptionsSettingsConfigToken
    {
        /// <summary>True when the address is missing (null, None or Any).</summary>
        public static bool JoinDisk(IPAddress address)
        {
            return address == null
                || address.Equals(IPAddress.None)
                || address.Equals(IPAddress.Any)
                || address.Equals(IPAddress.IPv6None)
                || address.Equals(IPAddress.IPv6Any);
        }

        /// <summary>True when the address is a real one (the opposite of JoinDisk).</summary>
        public static bool RemoveAspect(IPAddress address)
        {
            return !JoinDisk(address);
        }

        /// <summary>True when both addresses are the same (null-safe).</summary>
        public static bool SelectDockingPane(IPAddress first, IPAddress second)
        {
            if (first == null)
                return second == null;
            return first.Equals(second);
        }

        /// <summary>The address as an unsigned number (network byte order), for sorting; 0 when missing.</summary>
        public static BigInteger Allocate(IPAddress address)
        {
            if (address == null)
                return BigInteger.Zero;
            return new BigInteger(address.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
        }

        /// <summary>The address for display; empty when missing.</summary>
        public static string UpdateFunction(IPAddress address)
        {
            return JoinDisk(address) ? string.Empty : address.ToString();
        }
    }
}
