/*
 * Combines pass or fail with whether the state just changed, giving four values; each Display name
 * supplies the value's UI label.
 */
namespace Seldevel.Alerts
{
    using System.ComponentModel.DataAnnotations;

    public enum ConditionTriggeredState
    {
        [Display(Name = "Passing")]
        PassUnchanged,
        [Display(Name = "Started Passing")]
        PassChanged,
        [Display(Name = "Failing")]
        FailUnchanged,
        [Display(Name = "Started Failing")]
        FailChanged
    }
}
