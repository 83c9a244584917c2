using Seldevel.PacketGenerator;
using Newtonsoft.Json.Linq;
using System;
using Seldevel.Licensing;
using Seldevel.Settings;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// Used to storage information about a collector.
    /// </summary>
    public class PacketGenInfo
    {
        /// <summary>
        /// The unique id of the collector
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// The readable name of the collector
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The type of collector.
        /// </summary>
        public GenericPacketType GenericPacketType { get; set; }
        /// <summary>
        /// Required license type to use generator.
        /// </summary>
        public LicenseStatusMode RequiredLicenseMode { get; set; }
        /// <summary>
        /// Used to store arbitrary user information
        /// </summary>
        public JObject OtherParameters;
        /// <summary>
        /// When given a collector, this method returns the metaData for its settings
        /// </summary>
        public CoreLib.ToolbarLoader SettingMetaFactory { get; set; }
        /// <summary>
        /// A method to create the collector
        /// </summary>
        public Func<PacketGenInfo, IPacketGenerator> CreateGenerator { get; set; }
        /// <summary>
        /// Creates the settings for the collector
        /// </summary>
        public Func<PacketGenInfo, IPacketGeneratorSettings> CreateSettings { get; set; }

        /// <summary>
        /// Builds new settings through CreateSettings on every call and passes them, with this
        /// info, to SettingMetaFactory. Both delegates must be assigned first, or the call throws.
        /// </summary>
        public IMetaStuff GetSettingMeta()
        {
            return SettingMetaFactory(this, CreateSettings(this));
        }
    }
}
