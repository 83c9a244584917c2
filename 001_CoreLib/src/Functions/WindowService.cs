/*
 * Holds one internal static EmulatorResolver field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class WindowService {
        internal static EmulatorResolver propStoreLength;
    }
}
