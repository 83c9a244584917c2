using MagHubShared.Messaging.Messages.MagnetoMessages;

namespace MagHubShared.Messaging.Messages.ClientMessages
{
    // The commands a Magneto controller queues for a session it runs on a sentinel
    // (FunctionFactory's outbox); the hub client sends them on.

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class StartMessage : IMagnetoMessageForSession, IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class PauseMessage : IMagnetoMessageForSession, IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class CloseMessage : IMagnetoMessageForSession, IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class SetSettingsMessage : IMagnetoMessageForSession, IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public string ConfigID { get; set; }
        public string ConfigJson { get; set; }
        public string GenericPacketType { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class TraceIntervalMessage : IMagnetoMessageForSession, IMagnetoMessageForSentinel
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        /// <summary> The trace interval in milliseconds. </summary>
        public uint Interval { get; set; }
    }
}
