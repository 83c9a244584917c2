namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    /// <summary> New data of a session a sentinel runs for a Magneto controller, since the last sync state. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class BatchUpdateMessage
    {
        public long SentinelID { get; set; }
        public string MagnetoUniqueID { get; set; }
        /// <summary> The hub's session ID. </summary>
        public long SessionID { get; set; }
        public HostMessageData[] Hosts { get; set; }
        public RouteMessageData[] Routes { get; set; }
        public SampleSetMessageData[] SampleSets { get; set; }
        public CommentMessageData[] Comments { get; set; }
        public ExceptionBundleMessageData[] ExceptionBundles { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class HostMessageData : ISentinelMessageIncrementingData
    {
        /// <summary> The host's update number. </summary>
        public long ObjectID { get; set; }
        public int HostID { get; set; }
        public string IPAddress { get; set; }
        public string Hostname { get; set; }
        public string Alias { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class RouteMessageData : ISentinelMessageIncrementingData
    {
        /// <summary> The route ID. </summary>
        public long ObjectID { get; set; }
        public int[] HostIDs { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class SampleSetMessageData : ISentinelMessageIncrementingData
    {
        /// <summary> The sample set's database ID. </summary>
        public long ObjectID { get; set; }
        /// <summary> The time of the sample set, as Utils ticks. </summary>
        public long SampleSetDateTime { get; set; }
        public bool IsStartTrace { get; set; }
        /// <summary> The hop latencies, 4-byte floats. </summary>
        public byte[] Latencies { get; set; }
        public long RouteID { get; set; }
        /// <summary> The trace interval in milliseconds. </summary>
        public uint TraceInterval { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class CommentMessageData : ISentinelMessageIncrementingData
    {
        /// <summary> The comment's update number. </summary>
        public long ObjectID { get; set; }
        public long CommentID { get; set; }
        public string CommentValue { get; set; }
        public long DateTime { get; set; }
    }

    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class ExceptionBundleMessageData : ISentinelMessageIncrementingData
    {
        /// <summary> The bundle's cloud ID. </summary>
        public long ObjectID { get; set; }
        public string ExceptionBundleJson { get; set; }
    }
}
