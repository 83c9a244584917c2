/*
 * Repeat schedules, from never or once through hourly up to yearly.
 */
using CoreLib;

namespace Seldevel.Model
{
    public enum RepeatAt
    {
        Never,
        Once,
        Hourly,
        Daily,
        Weekdays,
        Weekend,
        Weekly,
        Monthly,
        Yearly
    };
}
