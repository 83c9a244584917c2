/*
 * Persistence record for a squad summary with a GUID, description and all-targets flag; Entries
 * starts as an empty list, not null.
 */
using Remoting;
using System;
using System.Collections.Generic;

namespace Seldevel.Persistence
{
	[ConstructClass((ConstructType)3)]
	public class SquadSummary : ISquadSummary
	{
		public int DbID { get; set; }

		public bool IsAllTargets { get; set; }

		public Guid Guid { get; set; }

		public int SquadDbID { get; set; }

		public string Description { get; set; }

		public List<ISquadSummaryEntry> Entries { get; set; } = new List<ISquadSummaryEntry>();

	}
}
