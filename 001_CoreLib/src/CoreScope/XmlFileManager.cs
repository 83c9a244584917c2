/*
 * Holds one internal static list of ClientSentinelInfo, null until it is assigned.
 */
namespace CoreLib
{
    internal sealed class XmlFileManager {
        internal static System.Collections.Generic.List<Seldevel.Controller.ClientSentinelInfo> propStoreLength;
    }
}
