/*
 * Holds one internal static IFormatProvider reference, null until it is assigned.
 */
namespace CoreLib
{
    internal sealed class ServerEventArgs {
        internal static System.IFormatProvider propStoreLength;
    }
}
