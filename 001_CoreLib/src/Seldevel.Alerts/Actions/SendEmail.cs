namespace Seldevel.Alerts.Actions
{
    /// <summary>
    /// The e-mail alert action, queued by <see cref="CoreLib.DatabaseType"/>. Declared here so the types that
    /// name it compile; its work comes with the alerts step.
    /// </summary>
    public class SendEmail
    {
    }
}
