namespace CoreLib
{
    /// <summary>Names the remoted services are published under.</summary>
    public static class Constants
    {
        public const string AlertService = nameof(Seldevel.Alerts.IAlertSystem);
    }
}
