namespace Seldevel.NetworkDiscovery
{
    /// <summary> The names of the discovery protocols, as listed in a device's DiscoveryProtocols. </summary>
    public static class StringConstants
    {
        public const string PROTO_ARP_NAME = "ARP";
        public const string PROTO_SSDP_NAME = "SSDP";
        public const string PROTO_MDNS_NAME = "mDNS";
        public const string PROTO_SUBNET_SCAN_NAME = "Ping";
    }
}
