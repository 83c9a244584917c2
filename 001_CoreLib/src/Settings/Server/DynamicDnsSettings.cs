namespace Seldevel.Settings.Server
{
    public class DynamicDnsSettings : SettingsBase
    {
        /// <summary> A Seldevel.Controller.DynamicDnsMode value. </summary>
        [Setting]
        public int UpdateMode { get; set; }
    }
}
