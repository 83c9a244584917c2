using System.Collections.Generic;
using Seldevel.Settings.Server;

namespace Seldevel.Settings
{
    /// <summary> The service's settings, with its trace configurations; stored as ServerSettings.json in the data folder. </summary>
    public class ServerSettings : SettingsBase
    {
        public ServerSettings()
        {
            Configurations = new List<ServerConfiguration>();
            AdHocSettings = new AdHocSettings();
            DynamicDnsSettings = new DynamicDnsSettings();
            CloudServerSettings = new CloudServerSettings();
            EmailSettings = new EmailSettings();
        }

        /// <summary> Folder of the session database; empty means the service's data folder. </summary>
        [Setting]
        public string DatabaseFolder { get; set; }

        /// <summary> The trace configurations; the first is the default one. </summary>
        [Setting]
        public List<ServerConfiguration> Configurations { get; set; }

        [Setting]
        public AdHocSettings AdHocSettings { get; set; }

        [Setting]
        public DynamicDnsSettings DynamicDnsSettings { get; set; }

        [Setting]
        public CloudServerSettings CloudServerSettings { get; set; }

        [Setting]
        public EmailSettings EmailSettings { get; set; }
    }
}
