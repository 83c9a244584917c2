using Seldevel.Controller;

namespace Seldevel.Settings
{
    /// <summary> The cloud-hub part of the storage: MagHubClientSettings.json. </summary>
    public partial class SettingStorage
    {
        private MagHubClientSettings _magHubClientSettings;

        public MagHubClientSettings GetMagHubClientSettings()
        {
            lock (_lock)
            {
                return _magHubClientSettings ?? (_magHubClientSettings = Read<MagHubClientSettings>(MagHubClientSettingsFileName));
            }
        }

        public void SaveMagHubClientSettings(MagHubClientSettings settings)
        {
            lock (_lock)
            {
                _magHubClientSettings = settings;
                Write(MagHubClientSettingsFileName, settings);
            }
        }
    }
}
