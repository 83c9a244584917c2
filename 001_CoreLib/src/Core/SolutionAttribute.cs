/*
 * Holds one internal static ClientScope field, shared assembly-wide and null until assigned.
 */
namespace CoreLib
{
    internal sealed class SolutionAttribute {
        internal static ClientScope propStoreLength;
    }
}
