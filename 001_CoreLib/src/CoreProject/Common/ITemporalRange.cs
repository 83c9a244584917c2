/*
 * Read-only remoting contract describing a time range by its Period plus start and end times.
 */
namespace Seldevel.Common
{
    using System;
    using Remoting;
    
    [Contract(1)]
    public interface ITemporalRange
    {
        [Member(1)]
        TimeSpan Period { get; }

        [Member(2)]
        DateTime StartDatime { get; }

        [Member(3)]
        DateTime EndDatime { get; }
    }
}
