/*
 * Holds one internal static PacketInformation field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class TreeNodeQueue {
        internal static Seldevel.PacketGenerator.PacketInformation propStoreLength;
    }
}
