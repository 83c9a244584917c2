using System.Collections.Generic;
using Seldevel.Settings;

namespace Seldevel.Controller
{
    /// <summary> What the service keeps of the cloud hub: the sentinels it knows; stored as MagHubClientSettings.json. </summary>
    public class MagHubClientSettings : SettingsBase
    {
        public MagHubClientSettings()
        {
            SentinelInfos = new List<ClientSentinelInfo>();
        }

        [Setting]
        public List<ClientSentinelInfo> SentinelInfos { get; set; }
    }
}
