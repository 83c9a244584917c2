/*
 * Holds one internal static ICollector reference, null until some code assigns it.
 */
namespace CoreLib
{
    using Seldevel.Controller;

    internal sealed class ToolboxContext {
        internal static ICollector propStoreLength;
    }
}
