/*
 * Holds one internal static MagnetoClient field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class WindowStack {
        internal static MagHubClient.MagnetoClient propStoreLength;
    }
}
