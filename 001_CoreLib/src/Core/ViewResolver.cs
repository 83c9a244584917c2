/*
 * Holds one internal static BookmarkProvider field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class ViewResolver {
        internal static BookmarkProvider propStoreLength;
    }
}
