using Remoting;

namespace Seldevel.Persistence
{
	/// <summary>
	/// Crosses the wire in binary MessagePack form. It carries only the session id and the update
	/// kind.
	/// </summary>
	[ConstructClass(ConstructType.BinaryMessagePack)]
	public class SessionPersistenceUpdateArgs : ISessionPersistenceUpdateArgs
	{
		public string SessionID { get; set; }
		public SessionPersistenceUpdateType UpdateType { get; set; }
	}
}
