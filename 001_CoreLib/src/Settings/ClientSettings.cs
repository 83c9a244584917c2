using System.Collections.Generic;

namespace Seldevel.Settings
{
    /// <summary> The client's settings; stored as ClientSettings.json in the client's folder. </summary>
    public class ClientSettings : SettingsBase
    {
        public ClientSettings()
        {
            Configurations = new List<ClientConfiguration>();
        }

        [Setting]
        public List<ClientConfiguration> Configurations { get; set; }
    }
}
