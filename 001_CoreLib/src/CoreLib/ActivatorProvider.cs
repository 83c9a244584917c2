/*
 * Settings type with no members of its own, combining SettingsBase with IPacketGeneratorSettings.
 */
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
	public class ActivatorProvider : SettingsBase, IPacketGeneratorSettings {}
}
