/*
 * Links a session to a squad by SquadDbID, with its configuration ID, integer trace interval,
 * integer running state and sentinel ID, ordered 1 to 7.
 */
using Remoting;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISquadSession
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        string SessionID { get; set; }

        [Member(3)]
        int SquadDbID { get; set; }

        [Member(4)]   
        string ConfigID { get; set; }

        [Member(5)]
        int TraceInterval { get; set; }

        [Member(6)]
        int RunningState { get; set; }

        [Member(7)]
        string SentinelID { get; set; }
    }
}
