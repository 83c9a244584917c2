/*
 * Empty generator settings type whose behaviour comes entirely from SettingsBase.
 */
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    public class IconScope : SettingsBase, IPacketGeneratorSettings
    {
    }
}
