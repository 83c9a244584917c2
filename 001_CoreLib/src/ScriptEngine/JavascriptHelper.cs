using Seldevel.Utils;
using System;

namespace ScriptEngine
{
    public class JavascriptHelper
    {
        public JavascriptHelper()
        {
        }

        /// <summary>
        /// Converts a TimeSpan into a user-presentable string. For example: 10 minutes, 5 seconds.
        /// </summary>
        /// <param name="timeSpan">TimeSpan to convert into string.</param>
        /// <returns>Readable time string.</returns>
        public string TimeSpanToDisplay(TimeSpan timeSpan)
        {
            return TimeSpanParser.TimeSpanToDisplay(timeSpan);
        }

        /// <summary>
        /// Converts a TimeString in the form of 1:10:23.22 into a TimeSpan value.
        /// </summary>
        /// <param name="timeString">A human readable TimeSpan string.</param>
        /// <returns>The TimeSpan value of the time string.</returns>
        public TimeSpan TimeSpanFromString(string timeString)
        {
            return TimeSpanParser.TimeSpanFromString(timeString);
        }
    }
}
