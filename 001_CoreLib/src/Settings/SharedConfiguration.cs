using Remoting;

namespace Seldevel.Settings
{
    /// <summary> The part of a configuration shared by the service and its clients (display thresholds). </summary>
    [ConstructClass(ConstructType.Serialized)]
    public class SharedConfiguration : SettingsBase, ISharedSettings
    {
        [Setting]
        public string Description { get; set; }

        [Setting(200)]
        public int LatencyLevelWarn { get; set; }

        [Setting(500)]
        public int LatencyLevelCritical { get; set; }
    }
}
