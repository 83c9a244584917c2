/*
 * Delegate type for handlers that receive an Alert together with one AlertAction.
 */
namespace CoreLib
{
    using Seldevel.Alerts;

    public delegate void ToolbarInfo(Alert alert, AlertAction action);
}
