/*
 * Holds one internal static VectorAttribute field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class SolutionCollection {
        internal static VectorAttribute propStoreLength;
    }
}
