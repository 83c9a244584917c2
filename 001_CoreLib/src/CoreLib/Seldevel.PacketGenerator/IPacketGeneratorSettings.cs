using Newtonsoft.Json.Linq;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// The settings of one packet generator (ping type); kept as JSON in CollectorSettings.PacketGenSettingsJSON.
    /// </summary>
    public interface IPacketGeneratorSettings
    {
        JObject SerializeAsJObject();
    }
}
