/*
 * Declares an empty settings type for use wherever packet generator settings are expected.
 */
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    public class MethodLayout : SettingsBase, IPacketGeneratorSettings
    {

    }
}
