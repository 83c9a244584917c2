namespace Seldevel.Settings
{
    /// <summary> A client's copy of one configuration: its name and ID and the shared display part. </summary>
    public class ClientConfiguration : SettingsBase, IBaseConfiguration
    {
        public ClientConfiguration() : this(new SharedConfiguration())
        {
        }

        public ClientConfiguration(SharedConfiguration shared)
        {
            Shared = shared;
        }

        [Setting]
        public string ID { get; set; }

        [Setting]
        public string Name { get; set; }

        [Setting]
        public ISharedSettings Shared { get; set; }

        [MetaUI.MetaSettingIgnore]
        public DisplaySettings DisplaySettings { get; set; }
    }
}
