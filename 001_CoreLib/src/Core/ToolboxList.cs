/*
 * Holds one internal static string enumerator, null until it is assigned.
 */
namespace CoreLib
{
    internal sealed class ToolboxList {
        internal static System.Collections.Generic.IEnumerator<string> propStoreLength;
    }
}
