/*
 * Holds one internal static TemplateDesigner field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class SolutionFactory {
        internal static TemplateDesigner propStoreLength;
    }
}
