/*
 * Holds one internal static WindowList field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class TreeNodeList {
        internal static WindowList propStoreLength;
    }
}
