namespace Seldevel.Settings.Server
{
    /// <summary> How new sessions start and when an ad-hoc (not kept) session is kept anyway. </summary>
    public class AdHocSettings : SettingsBase
    {
        [Setting]
        public bool StartNewSessionsAdHocMode { get; set; }

        [Setting(true)]
        public bool PersistAdHocsOverTime { get; set; }

        [Setting(10)]
        public int PersistTimeThresholdMinutes { get; set; }
    }
}
