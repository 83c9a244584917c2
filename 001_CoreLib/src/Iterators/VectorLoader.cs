/*
 * Holds one internal static Tuple of ActionResolver and WindowSettings, null until assigned.
 */
namespace CoreLib
{
	internal sealed class VectorLoader {
		internal static System.Tuple<ActionResolver, MethodQueue.WindowSettings> propStoreLength;
	}
}
