/*
 * Interface to one trace collector and its target host: it starts, pauses and closes collection,
 * reports status, holds configuration, trace interval and persistence mode, and serves hosts,
 * comments, statistics, data buckets and CSV export. Many getters come in both a blocking and an
 * async form, and most setters have a change event with a matching name, such as SetTraceInterval
 * and TraceIntervalChanged. IPingServer hands out collectors by their string ID.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using CoreLib;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading.Tasks;
    using Seldevel.Common;
    using Seldevel.Model;
    using Seldevel.Persistence;

    #endregion

    public interface ICollector
    {
        IHost TargetHost { get; }

        string CollectorID { get; }

        string SessionID { get; }

        string SentinelID { get; }

        long HubSentinelID { get; }

        string OriginalTarget { get; }

        System.DateTime FirstStartedAt { get; }

        bool RequiresEntireDataAggregation();

        event Deployment HostHasAlertChanged;

        event EmulatorLoader TraceHopEvent;

        event FormInfo StatusChanged;

        event ImageAttribute PersistenceModeChanged;

        event PcitureType DynamicDnsModeChanged;

        event PackageEventArgs CommentsChanged;

        event DockingPaneSite HostNameChanged;

        event AssistantDictionary ConfigurationChanged;

        event ClientConverter TraceIntervalChanged;

        event ClientHelper TargetHostChanged;

        Task<SessionPersistenceMode> GetPersistenceModeAsync();
        SessionPersistenceMode GetPersistenceMode();

        Task SetPersistenceMode(SessionPersistenceMode newMode);

        void SetDynamicDnsMode(DynamicDnsMode newMode);

        bool HostHasAlert(int hostID);

        void SetHostHasAlert(int hostID, bool hasAlert);

        CollectorStatus GetStatus();

        Task<CollectorStatus> GetStatusAsync();

        string GetSentinelName();

        Task<string> GetSentinelNameAsync();

        /// <summary>
        /// allCollectorsClosing tells the implementation whether this close is part of closing
        /// every collector; Start, Pause and Close each return a CollectorStatus for the caller to
        /// check.
        /// </summary>
        CollectorStatus Close(bool allCollectorsClosing);

        CollectorStatus Start();

        CollectorStatus Pause();

        Task<CollectorStatus> PauseAsync();

        /// <summary>
        /// Like Start and Pause, AdminAppropriation returns a CollectorStatus that the caller can
        /// check.
        /// </summary>
        CollectorStatus AdminAppropriation(bool disable);

        IList<IComment> GetComments();

        IComment UpdateComment(IComment comment, CommentAction action);

        IHost GetTargetHost();

        IHost GetHost(int hostID);

        /// <summary>
        /// FindHostByIP returns a host ID as an int, the same kind of ID that GetHost,
        /// GetHostEvents and RenameHost take.
        /// </summary>
        int FindHostByIP(IPAddress ip);

        IHost[] GetHosts(int[] hostIDs);

        string GetConfigurationName();

        Task<string> GetConfigurationNameAsync();

        void SetConfiguration(string configID);

        string GetConfigurationID();

        Task<string> GetConfigurationIDAsync();

        void SetTraceInterval(System.TimeSpan interval);

        Task<System.TimeSpan> GetTraceIntervalAsync();

        System.TimeSpan GetTraceInterval();

        IDateTimeRange GetDataTemporals();

        /// <summary>
        /// extraSamplesBefore and maxSamplesToLoad bound how many samples are loaded around the
        /// requested range.
        /// </summary>
        void EnsureSampleRangeLoaded(System.DateTime startTime, System.DateTime endTime, int extraSamplesBefore, int maxSamplesToLoad);

        float GetTargetHostAverageLatency(System.DateTime startTime, System.DateTime endTime);

        bool HasBeenPersisted();

        IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, System.DateTime startDatime, System.DateTime endDatime, int[] StatDefIDs);

        IRouteHostStats GetTraceStats(System.DateTime startDatime, System.DateTime endDatime, int[] StatDefIDs);

        void PersistEntities(string progressLoaderID);

        /// <summary>
        /// ticksPerPoint sets the bucket width; with 100-nanosecond DateTime ticks, one point per
        /// minute is 600,000,000.
        /// </summary>
        IDataPointBuckets GetDataPointBuckets(int hostID, System.DateTime startTime, System.DateTime endTime, long ticksPerPoint, bool includeJitter);

        /// <summary>
        /// maxDiffMinutes is a double, so fractions work: 0.5 stands for thirty seconds.
        /// </summary>
        IComment GetComment(System.DateTime date, double maxDiffMinutes);

        IHostEvents GetHostEvents(int hostID);

        void ReResolveDnsName(int hostID);

        void RenameHost(int hostID, string newName);

        /// <summary>
        /// UINotice uses a plain Action&lt;string&gt;, unlike the other events, which use custom
        /// delegate types.
        /// </summary>
        event System.Action<string> UINotice;

        /// <summary>
        /// focusDateStart and focusDateEnd are longs, unlike the DateTime ranges used elsewhere in
        /// this interface; dateFormat is a format string.
        /// </summary>
        string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd);
    }
}
