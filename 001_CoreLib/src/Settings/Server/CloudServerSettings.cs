namespace Seldevel.Settings.Server
{
    /// <summary> The service's part in the cloud hub: controller (Magneto client) and/or agent (Sentinel client). </summary>
    public class CloudServerSettings : SettingsBase
    {
        [Setting]
        public bool IsMagnetoClient { get; set; }

        [Setting]
        public bool IsSentinelClient { get; set; }

        /// <summary> The hub configuration URL last given through UseMagHubConfigUrl. </summary>
        [Setting]
        public string ConfigUrl { get; set; }
    }
}
