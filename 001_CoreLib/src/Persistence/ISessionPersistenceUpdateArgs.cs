/*
 * Reports that a session was newly persisted or deleted, naming the session ID.
 */
using Remoting;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISessionPersistenceUpdateArgs
    {
        [Member(order: 1)]
        SessionPersistenceUpdateType UpdateType { get; set; }

        [Member(order: 2)]
        string SessionID { get; set; }
    }
}
