namespace Seldevel.Controller
{
    using System;
    using Remoting;

    [ConstructClass(ConstructType.Serialized)]
    public class OpenSquadResult : IOpenSquadResult
    {
        public OpenSquadResult()
        {

        }

        /// <summary>
        /// Starts at the enum's zero value until set.
        /// </summary>
        public OpenSquadResultStatus Status { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class CollectorSessionData : ICollectorSessionData
    {
        public CollectorSessionData()
        {

        }

        /// <summary>
        /// Both IDs are null until set.
        /// </summary>
        public string CollectorID { get; set; }
        public string SessionID { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class TraceIntervalChangedArgs : ITraceIntervalChangedArgs
    {
        public TraceIntervalChangedArgs()
        {
            
        }
        public string CollectorID { get; set; }
        /// <summary>
        /// Defaults to TimeSpan.Zero when not set.
        /// </summary>
        public TimeSpan Interval { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class ConfigurationChangedArgs : IConfigurationChangedArgs
    {
        public ConfigurationChangedArgs()
        {
            
        }
        public string CollectorID { get; set; }
        public string ConfigurationID { get; set; }
        public string ConfigurationName { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class AggregationProcessState : IAggregationProcessState
    {
        public AggregationProcessState()
        {
            
        }
        public bool Started { get; set; }

    }

    [ConstructClass(ConstructType.Serialized)]
    public class MagnetoSentinelOnlineStatusChangedArgs : IMagnetoSentinelOnlineStatusChangedArgs
    {
        public MagnetoSentinelOnlineStatusChangedArgs()
        {
            
        }
        /// <summary>
        /// Identifies the sentinel by its string UniqueID, while SentinelOfflineNotificationArgs
        /// uses the numeric SentinelID.
        /// </summary>
        public string SentinelUniqueID { get; set; }
        public bool IsOnline { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class SentinelOfflineNotificationArgs : ISentinelOfflineNotificationArgs
    {
        public SentinelOfflineNotificationArgs()
        {
            
        }
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public string Message { get; set; }
        public bool IsConfigured { get; set; }
    }



    [ConstructClass(ConstructType.Serialized)]
    public class SentinelInfoWithSessionCounts : ISentinelInfoWithSessionCounts
    {
        public SentinelInfoWithSessionCounts()
        {
            
        }
        public int AllSessions { get; set; }

        public int AssociatedSessions { get; set; }

        /// <summary>
        /// Null until assigned. The two counts are set separately and are not derived from it here.
        /// </summary>
        public ClientSentinelInfo Info { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class ClientSentinelInfo : IClientSentinelInfo
    {
        public ClientSentinelInfo()
        {
            
        }

        public string Name { get; set; }

        public long ID { get; set; }

        public string UniqueID { get; set; }

        public bool IsOnline { get; set; }

        public string SecurityKey { get; set; }

        /// <summary>
        /// Copies the five fields one to one. A null s throws NullReferenceException.
        /// </summary>
        public static ClientSentinelInfo FromSentinelInfo(MagHubShared.SentinelInfo s)
        {
            return new ClientSentinelInfo() { ID = s.ID, IsOnline = s.IsOnline, Name = s.Name, SecurityKey = s.SecurityKey, UniqueID = s.UniqueID };
        }

        /// <summary>
        /// MemberwiseClone is shallow, but every property is a string, long or bool. Setting a
        /// property on the copy therefore leaves the original unchanged.
        /// </summary>
        public ClientSentinelInfo Clone()
        {
            return CoreLib.StubConverter.JoinDisk(this.MemberwiseClone());
        }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class MagnetoConnectionChangedArgs : IMagnetoConnectionChangedArgs
    {
        public MagnetoConnectionChangedArgs()
        {
            
        }
        public bool Connected { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class SentinelConnectionChangedArgs : ISentinelConnectionChangedArgs
    {
        public SentinelConnectionChangedArgs()
        {
            
        }

        public bool Connected { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class MagnetoClientConnectionChangedArgs : IMagnetoClientConnectionChangedArgs
    {
        public MagnetoClientConnectionChangedArgs()
        {
            
        }
        public int State { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class SentinelLndDeviceDataArgs : ISentinelLndDeviceDataArgs
    {
        public SentinelLndDeviceDataArgs()
        {
            
        }

        public long SentinelID { get; set; }
        public string IP { get; set; }
        public string MacVendorInfo { get; set; }
        public string MacAddress { get; set; }
        public float ResponseLatency { get; set; }
        /// <summary>
        /// Both arrays are null unless set, not empty, so check them before iterating.
        /// </summary>
        public string[] DiscoveryProtocols { get; set; }
        public string[] Descriptions { get; set; }
        public string Hostname { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class MaghubProtocolConfiguredArgs : IMaghubProtocolConfiguredArgs
    {
        public MaghubProtocolConfiguredArgs()
        {
            
        }
        public bool SelfConfiguredMagneto { get; set; }
    }

    [ConstructClass(ConstructType.Serialized)]
    public class MaghubBetaMessageReceivedArgs : IMaghubBetaMessageReceivedArgs
    {
        public MaghubBetaMessageReceivedArgs()
        {
            
        }
        public string Message { get; set; }
        public bool Disable { get; set; }
    }
}
