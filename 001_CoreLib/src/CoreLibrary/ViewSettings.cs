/*
 * Holds one internal static ILicense reference, null until it is assigned.
 */
namespace CoreLib
{
    internal sealed class ViewSettings {
        internal static Seldevel.Licensing.ILicense propStoreLength;
    }
}
