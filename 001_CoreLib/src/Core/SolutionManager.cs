/*
 * Delegate type for IAlertSystem.ClientAlertActionTested handlers, which receive
 * IClientAlertActionEventArgs.
 */
namespace CoreLib
{
    public delegate void SolutionManager(Seldevel.Alerts.IClientAlertActionEventArgs args);
}
