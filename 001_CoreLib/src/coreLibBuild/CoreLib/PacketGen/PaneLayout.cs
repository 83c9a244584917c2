using Newtonsoft.Json.Linq;

namespace CoreLib
{
    /// <summary>
    /// The packet-generator settings, keyed by setting path, that the ping-server generator (OutlineEditor)
    /// reads its server address from; whoever configures that generator puts them here.
    /// </summary>
    internal sealed class PaneLayout
    {
        internal static JObject JoinDisk = new JObject();
    }
}
