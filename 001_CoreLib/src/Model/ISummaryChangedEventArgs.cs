/*
 * Reports one summary change: its SummaryChangeType, the host and collector involved, and the
 * summary's GUID string.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ISummaryChangedEventArgs
    {
        [Member(order: 1)]
        SummaryChangeType ChangeType { get; set; }

        [Member(order: 2)]
        int HostID { get; set; }

        [Member(order: 3)]
        string CollectorID { get; set; }

        [Member(order: 4)]
        string SummaryGuid { get; set; }
    }
}
