/*
 * Holds one internal static PaneDictionary field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class ToolboxResolver {
        internal static PaneDictionary propStoreLength;
    }
}
