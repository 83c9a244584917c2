/*
 * Pairs an IP address with a physical address; the constructor sets both once, and they are
 * exposed read-only.
 */
using System.Net.NetworkInformation;
using System.Net;

namespace CoreLib
{
    public class ResourceSet
    {
        private readonly System.Net.IPAddress ip;

        public System.Net.IPAddress IP
        {
            get { return ip; }
        }

        private readonly System.Net.NetworkInformation.PhysicalAddress macAddress;

        public System.Net.NetworkInformation.PhysicalAddress MacAddress
        {
            get { return macAddress; }
        }

        /// <summary>
        /// Stores both arguments as given, with no check for null.
        /// </summary>
        public ResourceSet(System.Net.IPAddress ip, System.Net.NetworkInformation.PhysicalAddress macAddress)
        {
            this.ip = ip;
            this.macAddress = macAddress;
        }
    }
}
