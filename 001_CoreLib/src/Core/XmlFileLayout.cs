/*
 * Holds one internal static EncodingInfo array, null until it is assigned.
 */
namespace CoreLib
{
	internal sealed class XmlFileLayout {
		internal static System.Text.EncodingInfo[] propStoreLength;
	}
}
