/*
 * Holds one internal static int array, null until it is assigned.
 */
namespace CoreLib
{
	internal sealed class StreamHelper {
		internal static int[] propStoreLength;
	}
}
