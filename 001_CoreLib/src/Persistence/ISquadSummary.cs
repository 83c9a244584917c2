/*
 * A squad summary with database IDs, GUID, description, all-targets flag and entry list; none of
 * its members carry a Member order.
 */
using Remoting;
using System;
using System.Collections.Generic;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISquadSummary
    {
        int DbID { get; set; }

        bool IsAllTargets { get; set; }

        Guid Guid { get; set; }

        int SquadDbID { get; set; }

        string Description { get; set; }

        List<ISquadSummaryEntry> Entries { get; set; }
    }
}
