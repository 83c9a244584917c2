/*
 * Another empty generator settings type, built only on SettingsBase.
 */
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    public class WindowProvider : SettingsBase, IPacketGeneratorSettings
    {
    }
}
