/*
 * Kinds of summary change: host added, removed, updated or IP changed, and collector paused or
 * started.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public enum SummaryChangeType
    {
        HostAdded,
        HostRemoved,
        CollectorPaused,
        CollectorStarted,
        HostUpdated,
        HostIPChanged
    }
}
