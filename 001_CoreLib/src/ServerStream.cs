/*
 * Interface whose Allocate returns the VectorType samples for one host between two times,
 * alongside an int JoinDisk property and a RemoveAspect method.
 */
namespace CoreLib
{
    #region Using Directives

    using System;
    using System.Collections.Generic;

#endregion Using Directives
    public interface ServerStream {
        int JoinDisk { get; }

        List<VectorType> Allocate(int hostID, DateTime startTime, DateTime endTime);

        void RemoveAspect();
    }
}
