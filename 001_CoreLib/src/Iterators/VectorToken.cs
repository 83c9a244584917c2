/*
 * Holds one internal static System.Threading.Timer reference, null until it is assigned.
 */
namespace CoreLib
{
    internal sealed class VectorToken {
		internal static System.Threading.Timer propStoreLength;
	}
}
