/*
 * Central server interface: it raises status, settings, squad, summary, aggregation, Magneto and
 * sentinel events, and manages collectors, sessions, squads, summaries, sentinels, configurations,
 * and PP2 or CSV import and export. Collectors are found by string ID and returned as ICollector,
 * so most per-trace work goes through GetCollectorByID. It extends IDisposable, so whoever creates
 * an implementation must dispose it.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using System.Collections.Generic;
    using System.IO;

    using CoreLib;
    using Seldevel.Model;
    using Seldevel.Persistence;

    using Seldevel.Settings;
    using System.Threading.Tasks;
    using System;
    using System.Net;

    using Seldevel.Licensing;
    using MetaUI;
    using Seldevel.ExceptionManagement;

    #endregion

    public interface IPingServer : System.IDisposable
    {
        event FormInfo CollectionStatusEvent;

        event ImageStack SettingsChangedEvent;

        event GroupToken SessionPersistenceUpdated;

        event DeploymentDictionary SquadListUpdated;

        event RegistryStack SquadStartedRunning;

        event MethodTable SummaryListUpdated;

        event Dialog AggregationProcessStateChanged;

        event ImageCollection MagnetoClientChanged;

        event ImageLoader MagnetoConnectionChanged;

        event ProcessConverter SentinelConnectionChanged;

        event OptionsDictionary MagnetoSentinelOnlineStatusChanged;

        event PaneFactory SentinelOfflineNotification;

        event SolutionEditor MagHubProtocolConfigured;

        event PluginAttribute MagnetoClientConnectionChanged;

        event PageContext SentinelLndDeviceDataReceived;

        event IconTree MagHubMessageNeedsDisplayed;

        IProgressInfo GetAggregationProcessInfo();
        
        void ThrowTextException();

        bool IsPersistenceInitialized();

        Task<ISentinelConnectionInfo> GetSentinelConnectionInfo();

        Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo();

        Task<bool> IsMagnetoEnabledAsync();

        Task<bool> IsSentinelEnabled();

        /// <summary>
        /// StopLndOnSentinel takes the same sentinelID and requestGuid, and the four flags choose
        /// which discovery methods are used.
        /// </summary>
        Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp, bool useSubnetping, bool useZeroconf);

        Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid);

        void UseMagHubConfigUrl(string urlConfig, bool selfConfig);

        string LoadSession(string sessionID);

        /// <summary>
        /// CreateNewTrace and CreateNewTraceAsync take the same seven arguments and return a
        /// string; CreateNewTraceOnSentinel takes a sentinel ID in place of an IP address and
        /// hostname.
        /// </summary>
        string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID, System.TimeSpan traceInterval, string newSessionID, bool autoStart);

        Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID,
              TimeSpan traceInterval, string newSessionID, bool autoStart);

        Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, System.TimeSpan traceInterval, long sentinelID,
            bool waitForFirstTrace);

        string GetCustomDataFolder();

        ICollector GetCollectorByID(string collectorID);

        Task<ICollector> GetCollectorByIDAsync(string collectorID);

        /// <summary>
        /// GetCollectorIDBySessionID maps a session ID to the string key that GetCollectorByID and
        /// ContainsCollectorKey use.
        /// </summary>
        string GetCollectorIDBySessionID(string sessionID);

        bool ContainsCollectorKey(string collectorID);

        bool HasAnyCollectors();

        int CollectorCount();

        string[] GetDatabaseIntegrity();

        void CloseCollector(string collectorID);

        int RunningCollectorCount();

        string[] GetRunningCollectorsIDs();

        void PauseAllRunningCollectors();

        ICollectorSessionData[] GetCollectorSessionData();

        IProgressInfo CreateProgressInfo();

        /// <summary>
        /// LoadPP2 takes raw file bytes, while SavePP2 returns bytes for a collector's time range,
        /// capped by maxSampleCount, and also takes an ILicense.
        /// </summary>
        Task<string> LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newCollectorID,
            string targetDescription);

        Task<byte[]> SavePP2(string collectorID, System.DateTime startTime, System.DateTime endTime, int maxSampleCount, ILicense license);

        /// <summary>
        /// Interface defaults apply by the caller's static type: a call made through IPingServer
        /// gets wideFormat false, dateFormat "u" and no focus range, whatever the implementing
        /// class declares. "u" is the universal sortable pattern yyyy'-'MM'-'dd HH':'mm':'ss'Z'.
        /// </summary>
        void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", ActionResolver focusRange = null);

        void CloseAdHocsSessions();

        string DeleteSession(string sessionID);

        Task<string> DeleteSessionAsync(string sessionID);

        ISessionSnapshot[] GetAllStoredSessions();

        Task<ISessionSnapshot[]> GetAllStoredSessionsAsync();

        long GetSampleCountForSession(string sessionID);

        Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions();

        ISquad[] GetAllStoredSquads();

        ISquad GetRunningSquad();

        /// <summary>
        /// blocking also defaults to true at call sites that use this interface.
        /// </summary>
        void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true);

        /// <summary>
        /// StartNewSquad and RenameSquad take no GUID, while RenameOtherSquad, OpenSquad and
        /// DeleteSquad select a squad by its GUID string.
        /// </summary>
        ISquad StartNewSquad(string description);

        void RenameSquad(string description);

        void RenameOtherSquad(string squadGuid, string description);

        OpenSquadResult OpenSquad(string squadGuid);

        void DeleteSquad(string squadGuid);

        IMetaStuff GetSettingMetaUI(string metaUIType);

        MetaSettings GetNewServerConfig();

        IMetaStuff GetPacketTypeMeta(string genName);

        void SaveMetaSettings(MetaSettings settings);

        IBaseConfiguration[] GetConfigurations();

        /// <summary>
        /// Sentinels are keyed by a long hub ID in GetSentinelInfo and StartLndOnSentinel, but by a
        /// unique string ID in DeleteSentinel and the config link methods.
        /// </summary>
        Task<IEnumerable<ClientSentinelInfo>> GetSentinels();

        Task<ClientSentinelInfo> CreateSentinel(string sentinelName);

        Task DeleteSentinel(string sentinelUniqueID);

        Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID);

        Task<string> EnableMagnetoFromLicense(string magnetoName);

        void DisableController();

        Task DisableLocalAgent();

        Task<string> GetSentinelConfigLink(string sentinelUniqueId);

        Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail);

        Task<string> TestMagnetoConfiguration(string configUrl);

        Task<string> TestSentinelConfiguration(string configUrl);

        Task<string> GetAutoSentinelConfigLink();

        Task<string> SendSentinelAutoConfigLink(string destinationEmail);

        void CloseCollectors();

        void CloseDownSquad();

        IBaseConfiguration GetConfiguration(string configID);

        string GetDefaultConfigID();

        TimeSpan GetDefaultTraceInterval();

        Task<IHostStatDef[]> GetAllHostStatDefs();

        /// <summary>
        /// Summaries are found by a unique string ID; AddHostToSummary needs both a collectorID and
        /// a hostID.
        /// </summary>
        ISummary GetAllTargetsSummary();

        ISummary CreateNewSummary(string description);

        ISummary CreateNewSummaryAutoNamed();

        List<ISummaryDetails> GetAllSummaryDetails();

        ISummary FindSummaryByUniqueID(string summaryUniqueID);

        void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID);

        void DeleteSummary(string summaryUniqueID);

        void DeleteAllSummaries();

        bool HasStoredSessions();

        string GetServerVersion();

        /// <summary>
        /// Returns the ExceptionBundle type that ToolboxSerializer delegates receive.
        /// </summary>
        ExceptionBundle CreateSupportTicketExceptionBundle();
    }
}
