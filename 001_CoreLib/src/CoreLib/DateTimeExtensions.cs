using System;

namespace CoreLib
{
    public static class DateTimeExtensions
    {
        /// <summary> Whether both times fall in the same minute. </summary>
        public static bool IsSameMinuteAs(this DateTime propStoreLength, DateTime activeData)
        {
            return propStoreLength.Date == activeData.Date && propStoreLength.Hour == activeData.Hour && propStoreLength.Minute == activeData.Minute;
        }
    }
}
