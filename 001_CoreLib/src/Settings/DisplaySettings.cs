namespace Seldevel.Settings
{
    /// <summary> How a client draws the data of one configuration. </summary>
    public class DisplaySettings : SettingsBase
    {
        public DisplaySettings()
        {
        }

        public DisplaySettings(ClientConfiguration configuration)
        {
            Configuration = configuration;
        }

        [MetaUI.MetaSettingIgnore]
        public ClientConfiguration Configuration { get; private set; }
    }
}
