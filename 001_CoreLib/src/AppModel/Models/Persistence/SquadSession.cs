/*
 * Persistence record linking a session identifier to a squad's database ID, with configuration ID,
 * trace interval, running state and sentinel ID.
 */
using Remoting;

namespace Seldevel.Persistence
{
	[ConstructClass((ConstructType)3)]
	public class SquadSession : ISquadSession
	{
		public int DbID { get; set; }

		public string SessionID { get; set; }

		public int SquadDbID { get; set; }

		public string ConfigID { get; set; }

		public int TraceInterval { get; set; }

		public int RunningState { get; set; }

		public string SentinelID { get; set; }
	}
}
