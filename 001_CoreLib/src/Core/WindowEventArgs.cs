/*
 * Holds one internal static ReadResourceFileDelegate field from Seldevel.Settings, shared
 * assembly-wide.
 */
namespace CoreLib
{
    internal sealed class WindowEventArgs {
        internal static Seldevel.Settings.ReadResourceFileDelegate propStoreLength;
    }
}
