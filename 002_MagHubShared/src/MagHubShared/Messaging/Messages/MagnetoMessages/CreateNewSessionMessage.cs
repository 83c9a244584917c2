namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    /// <summary> A Magneto controller asks a sentinel to run a new trace session; the hub gives the session its ID. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class CreateNewSessionMessage : IMagnetoMessageForSentinel, IMagnetoMessageForSession
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public string MagnetoUniqueID { get; set; }
        /// <summary> The request's ID; the sentinel's answer carries it back. </summary>
        public string RequestGuid { get; set; }
        public string TargetDescription { get; set; }
        public string ConfigID { get; set; }
        /// <summary> The trace interval in milliseconds. </summary>
        public uint TraceInterval { get; set; }
    }
}
