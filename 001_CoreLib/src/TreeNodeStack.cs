/*
 * Delegate that receives missing route IDs, failed sample set loads, a deletion count and any
 * deletion exceptions.
 */
namespace CoreLib
{
    #region Using Directives

    using System;

    #endregion

    public delegate void TreeNodeStack(int[] missingRouteDbIDs, int[] failedSampleSetIDLoads, int deletedSampleSetCount, Exception[] deletionExceptions);
}
