/*
 * Holds one internal static StubOptions field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class TemplateInfo {
        internal static StubOptions propStoreLength;
    }
}
