namespace Seldevel.Settings
{
    /// <summary> The client's general settings. </summary>
    public class GeneralSettings : SettingsBase
    {
    }
}
