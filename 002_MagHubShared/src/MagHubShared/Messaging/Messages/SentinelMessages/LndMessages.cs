namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary> A sentinel has taken on an LND request. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class LndRequestAcceptedMessage
    {
        public long SentinelID { get; set; }
        public string MagnetoUniqueID { get; set; }
        public string RequestGuid { get; set; }
    }

    /// <summary> Devices a sentinel found for an LND request. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class LndDataMessage
    {
        public long SentinelID { get; set; }
        public string MagnetoUniqueID { get; set; }
        public string RequestGuid { get; set; }
        public LndDeviceData[] LndDevices { get; set; }
    }

    /// <summary> One device found by local network discovery. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class LndDeviceData
    {
        public string IP { get; set; }
        public string Hostname { get; set; }
        public string MacAddress { get; set; }
        public string MacVendorInfo { get; set; }
        public float ResponseLatency { get; set; }
        public string[] Descriptions { get; set; }
        public string[] DiscoveryProtocols { get; set; }
    }
}
