using System;
using System.Collections.Generic;

namespace CoreLib
{
    /// <summary> A source of the stored aggregate data points of one host of a session. </summary>
    public interface AspectHelper
    {
        List<VectorType> RemoveAspect(int sessionDbId, int hostDbId, DateTime start, DateTime end);
    }
}
