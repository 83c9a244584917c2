/*
 * Holds one record that ties a Magneto unique ID, a sentinel ID and a session ID to a session sync
 * state, with no validation.
 */
using MagHubShared.SessionSyncState;

namespace Seldevel.Controller
{
    public class MagnetoSessionSyncStateEntry
    {
        public string MagnetoUniqueID { get; set; }

        public long SentinelID { get; set; }

        public long SessionID { get; set; }

        public MagnetoSessionSyncState SessionSyncState { get; set; }
    }
}
