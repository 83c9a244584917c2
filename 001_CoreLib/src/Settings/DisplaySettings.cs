namespace Seldevel.Settings
{
    /// <summary> How a client draws the data of one configuration; the latency levels are those of the configuration. </summary>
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

        public int LatencyLevelWarn
        {
            get { return Shared.LatencyLevelWarn; }
        }

        public int LatencyLevelCritical
        {
            get { return Shared.LatencyLevelCritical; }
        }

        /// <summary> Whether graphs show packet loss. </summary>
        [Setting(true)]
        public bool GraphPacketLoss { get; set; }

        /// <summary> The packet loss (%) drawn at the full height of a graph. </summary>
        [Setting(30)]
        public int LostPacketPc { get; set; }

        [Setting(true)]
        public bool DrawLineToShowMinMaxRange { get; set; }

        /// <summary> The latency (ms) at the top of the time graphs: above 0 that value; -2 the same scale for every graph (that of the farthest hop); else each graph its own. </summary>
        [Setting(-1)]
        public int ScaleSampleTimesMS { get; set; }

        /// <summary> Whether time graphs show jitter (Pro). </summary>
        [Setting(true)]
        public bool ShowJitterGraphs { get; set; }

        /// <summary> The least height (pixels) of a time graph that still shows its jitter graph. </summary>
        [Setting(100)]
        public int JitterHideHeight { get; set; }

        private ISharedSettings Shared
        {
            get { return Configuration != null && Configuration.Shared != null ? Configuration.Shared : new SharedConfiguration(); }
        }
    }
}
