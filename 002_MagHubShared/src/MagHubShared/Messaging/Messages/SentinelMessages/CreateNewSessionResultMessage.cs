namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary> A sentinel runs the session a controller asked for. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class CreateNewSessionResultMessage
    {
        public long SentinelID { get; set; }
        public string MagnetoUniqueID { get; set; }
        public string RequestGuid { get; set; }
        public long SessionID { get; set; }
        /// <summary> The target's address as the sentinel resolved it. </summary>
        public string TargetIP { get; set; }
    }
}
