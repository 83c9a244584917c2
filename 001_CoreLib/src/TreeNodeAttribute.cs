/*
 * Holds one internal static NetworkFactory field shared across the whole assembly.
 */
namespace CoreLib
{
	internal sealed class TreeNodeAttribute {
		internal static NetworkFactory propStoreLength;
	}
}
