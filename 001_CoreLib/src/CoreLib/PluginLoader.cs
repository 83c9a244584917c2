using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Net.Sockets;
using MagHubClient;

namespace CoreLib
{
    public class PluginLoader
    {
        /// <summary>
        /// Chooses the address to use from the addresses found for a host name.
        /// If there are several, the one of the type requested in the options is preferred.
        /// </summary>
        /// <param name="dataStore">Addresses found for the host name</param>
        /// <param name="data">Options including the address type wanted</param>
        /// <returns></returns>
        private static IPAddress ChooseAddress(IPAddress[] dataStore, StubOptions data)
        {
            // Only try and choose a IPv4 or IPv6 address!
            IPAddress[] addresses = dataStore.Where(address =>
                address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6).ToArray();

            // If we have no IPv4/IPv6 addresses, then we can't do anything!
            if (addresses.Length == 0)
                throw new TemplateDictionary("Server has no IPv4/IPv6 addresses assigned");

            // If we wanted a specific IP type, see if we have any of this type
            if (
                data.Allocate != AddressFamily.Unspecified && !addresses.Any(address => address.AddressFamily == data.Allocate))
                throw new TemplateDictionary(
                    "Server does not have a " + data.OrderStub + " address assigned");

            // If we don't have a particular IP address type
            // or we only have one address, return the first IP Address
            // As we filtered above, we know it's either IPv6 or IPv4!
            if (data.Allocate == AddressFamily.Unspecified || addresses.Length == 1)
                return addresses[0];

            // Return the first address of the type requested!
            foreach (IPAddress address in addresses)
            {
                // Allocate is not Unspecified here, and the earlier check ensured an address of
                // that family exists, so the first one in resolver order wins.
                if (address.AddressFamily == data.Allocate)
                {
                    return address;
                }
            }

            return addresses[0];
        }

        /// <summary>
        /// Uses a PartitionConverter to obtain the addresses for the host name in the options.
        /// </summary>
        /// <param name="dataStore"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static IPAddress[] LookupAddresses(PartitionConverter dataStore, StubOptions data)
        {
            // The requested family is passed to the resolver as well as used later by
            // ChooseAddress.
            return dataStore.RemoveAspect(data.Hostname,
                    data.Allocate);
        }

        /// <summary>
        /// Returns the IP address for a particular domain name. If there are multiple addresses available,
        /// will return the one of the type desired.
        /// </summary>
        /// <param name="dataStore">Resolver used to look up the host name</param>
        /// <param name="data">Options including domain name</param>
        /// <returns></returns>
        [DebuggerStepThrough]
        public static IPAddress Resolve(PartitionConverter dataStore, StubOptions data)
        {
            // IPAddress.None marks that no literal address was given. A literal address skips the
            // lookup and is never checked against the requested family. A null IPAddress throws
            // NullReferenceException here.
            if (!data.IPAddress.Equals(IPAddress.None))
            {
                return data.IPAddress; // It's already an IP Address!
            }

            // Throws TemplateDictionary when there is no IPv4 or IPv6 address, or none of the
            // requested family.
            return ChooseAddress(LookupAddresses(dataStore, data), data);
        }

        /// <summary>
        /// Returns the IP address for a particular domain name, looking it up in the background.
        /// If there are multiple addresses available, will return the one of the type desired.
        /// </summary>
        /// <param name="dataStore">Resolver used to look up the host name</param>
        /// <param name="data">Options including domain name</param>
        /// <returns></returns>
        public static async Task<IPAddress> ResolveAsync(PartitionConverter dataStore, StubOptions data)
        {
            // Same short-circuit as Resolve; for a literal address the task completes
            // synchronously.
            if (!data.IPAddress.Equals(IPAddress.None))
            {
                return data.IPAddress; // It's already an IP Address!
            }

            // LookupAddresses is synchronous, so it runs on the thread pool to keep the caller
            // free. Its exceptions surface at this await, and ChooseAddress runs afterwards on the
            // continuation.
            IPAddress[] ipAddresses = await Task.Run(() => LookupAddresses(dataStore, data));

            return ChooseAddress(ipAddresses, data);
        }
    }
}
