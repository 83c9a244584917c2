/*
 * Settings for a packet generator, holding a single dynamic ExpandoObject marked as a setting.
 */
using System.Dynamic;
using Seldevel.Settings;

namespace Seldevel.PacketGenerator
{
	public class JavascriptPacketGenSettings : SettingsBase, IPacketGeneratorSettings
	{
		[Setting]
		public ExpandoObject Settings { get; set; }
	}
}
