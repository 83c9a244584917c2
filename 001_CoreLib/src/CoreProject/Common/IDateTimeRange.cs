/*
 * Remoting contract for a settable span bounded by Start and End times.
 */
namespace Seldevel.Common
{
    using System;
    using Remoting;

    
    [Contract(1)]
    public interface IDateTimeRange
    {
        [Member(1)]
        DateTime Start { get; set; }

        [Member(2)]
        DateTime End { get; set; }
    }
}
