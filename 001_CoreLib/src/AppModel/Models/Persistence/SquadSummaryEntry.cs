/*
 * Persistence record for one summary line, linking summary and squad database IDs to a session ID
 * and host ID.
 */
using Remoting;

namespace Seldevel.Persistence
{
	[ConstructClass((ConstructType)3)]
	public class SquadSummaryEntry : ISquadSummaryEntry
	{
		public int DbID { get; set; }

		public int SummaryDbID { get; set; }

		public int SquadDbID { get; set; }

		public string SessionID { get; set; }

		public int HostID { get; set; }

	}}
