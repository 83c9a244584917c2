/*
 * Remoting contract holding a collector's identifying data: its collector, session, configuration
 * and sentinel IDs, target host, original target and first start time.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public interface IRemoteCollector
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int TargetHostID { get; set; }
        
        [Member(3)]
        string SessionID { get; set; }

        [Member(4)]
        string ConfigurationID { get; set; }

        [Member(5)]
        string OriginalTarget { get; set; }

        [Member(6)]
        System.DateTime FirstStartedAt { get; set; }

        [Member(7)]
        string SentinelID { get; set; }
    
        /// <summary>
        /// HubSentinelID is a long while SentinelID is a string, as in ICollector.
        /// </summary>
        [Member(8)]
        long HubSentinelID { get; set; }
    }
}
