/*
 * Carries the prior and the new SessionPersistenceMode as contract members ordered 1 and 2.
 */
using Remoting;
using Seldevel.Persistence;

namespace Seldevel.Controller
{
    [Contract(1)]
    public interface ISessionPersistenceModeChangedEventArgs
    {
        [Member(1)]
        SessionPersistenceMode OldMode { get; set; }
        [Member(2)]
        SessionPersistenceMode NewMode { get; set; }
    }
}
