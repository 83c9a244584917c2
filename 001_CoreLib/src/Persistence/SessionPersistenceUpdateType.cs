/*
 * Update kinds: a new session persisted, or a session deleted.
 */
using Remoting;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public enum SessionPersistenceUpdateType
    {
        NewSessionPersisted,
        SessionDeleted,
    }
}
