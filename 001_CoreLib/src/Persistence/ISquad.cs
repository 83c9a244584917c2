/*
 * A squad record with database ID, GUID, creation time, description, and running and newly-created
 * flags ordered 1 to 6, plus read-only untagged Deletable, HasDefaultDescription and
 * IsSentinelSquad checks.
 */
using Remoting;
using System;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public interface ISquad
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        Guid Guid { get; set; }

        [Member(3)]
        DateTime CreatedTimestamp { get; set; }

        [Member(4)]
        string Description { get; set; }

        [Member(5)]
        bool IsCurrentlyRunning { get; set; }

        [Member(6)]
        bool IsNewlyCreated { get; set; }

        bool Deletable { get; }

        bool HasDefaultDescription { get; }

        bool IsSentinelSquad { get; } //If there is a source session that is sentinel
    }    
}
