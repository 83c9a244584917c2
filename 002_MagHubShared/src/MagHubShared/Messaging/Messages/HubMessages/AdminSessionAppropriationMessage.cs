namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary> The hub hands a sentinel session over to another Magneto controller. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class AdminSessionAppropriationMessage
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public string MagnetoUniqueID { get; set; }
    }
}
