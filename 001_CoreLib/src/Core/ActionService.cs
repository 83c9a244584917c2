namespace CoreLib
{
    public delegate void ActionService(Seldevel.Alerts.IClientAlertActionEventArgs args);
}
