using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ISummaryItem //Not ISummaryEntry because this is not a DB entry...same as SessionDetails vs SquadSession
    {
        [Member(order: 1)]
        string CollectorID { get; set; }

        [Member(order: 2)]
        int HostID { get; set; }

        /// <summary>
        /// DbID is a separate int from HostID. Both default to 0.
        /// </summary>
        [Member(order: 3)]
        int DbID { get; set; }
    }
}
