/*
 * One summary entry tying a session and host to a summary and a squad by database IDs.
 */
using Remoting;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISquadSummaryEntry
    {
        int DbID { get; set; }

        int SummaryDbID { get; set; }

        int SquadDbID { get; set; }

        string SessionID { get; set; }

        int HostID { get; set; }
    }
}
