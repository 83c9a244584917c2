namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary> A Magneto controller asks a sentinel to run local network discovery (LND). </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class LndRequestMessage : IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public string MagnetoUniqueID { get; set; }
        /// <summary> The request's ID; the sentinel's answers carry it back. </summary>
        public string RequestGuid { get; set; }
        public bool UseProtocolArp { get; set; }
        public bool UseProtocolSsdp { get; set; }
        public bool UseProtocolSubnetPing { get; set; }
        public bool UseProtocolZeroconf { get; set; }
    }

    /// <summary> A Magneto controller asks a sentinel to stop the discovery of a request. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class LndStopMessage : IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public string MagnetoUniqueID { get; set; }
        public string RequestGuid { get; set; }
    }
}
