/*
 * Holds one internal static ProgressInfo field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class StoreResolver {
        internal static Seldevel.Model.ProgressInfo propStoreLength;
    }
}
