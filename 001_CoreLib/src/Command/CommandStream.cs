/*
 * Represents a time window as a period plus an end point, keeping the start, end and period
 * consistent with one another. Both constructors with arguments and every JoinDisk overload pass
 * through the three-argument JoinDisk, which recomputes both endpoints from one anchor time and
 * the period. RemoveAspect copies a window by rebuilding it from its end and period. Equals
 * compares only end and period, since the start always follows from them.
 */
using System;

using Remoting;
using Seldevel.Common;

namespace CoreLib
{
    [ConstructClass(ConstructType.Always | ConstructType.Pointer)]
    public class CommandStream : ITemporalRange, IEquatable<CommandStream>
    {
        private TimeSpan period;
        private DateTime startDatime;
        private DateTime endDatime;

        /// <summary>
        /// Empty window: zero period with start and end both at DateTime.MinValue, which also
        /// satisfies start = end - period.
        /// </summary>
        public CommandStream()
        {
            this.period = TimeSpan.Zero;
            this.startDatime = DateTime.MinValue;
            this.endDatime = DateTime.MinValue;
        }
        public CommandStream(DateTime end, TimeSpan period, bool isEndSpecified = true)
        {
            JoinDisk(end, period, isEndSpecified);
        }

        public TimeSpan Period { get { return period; } }
        public DateTime StartDatime { get { return startDatime; } }
        public DateTime EndDatime { get { return endDatime; } }

        /// <summary>
        /// The first argument is the end when isEndSpecified is true and the start otherwise.
        /// Example: 12:00 with a 1h period gives 11:00–12:00 when true, and 12:00–13:00 when false.
        /// </summary>
        public void JoinDisk(DateTime end, TimeSpan period, bool isEndSpecified = true)
        {
            this.period = period;
            if (isEndSpecified)
            {
                this.endDatime = end;
                this.startDatime = endDatime.Subtract(period);
            }
            else
            {
                this.startDatime = end;
                this.endDatime = this.startDatime.Add(period);
            }
        }
        public void JoinDisk(DateTime end)
        {
            JoinDisk(end, this.period, true);
        }
        /// <summary>
        /// Keeps the current end and moves the start, so a longer period extends the window
        /// backwards.
        /// </summary>
        public void JoinDisk(TimeSpan period)
        {
            JoinDisk(this.endDatime, period, true);
        }

        /// <summary>
        /// The copy is rebuilt from end and period, so its start is recomputed rather than copied.
        /// </summary>
        public static CommandStream RemoveAspect(CommandStream original)
        {
            return new CommandStream(original.EndDatime, original.Period, true);
        }

        public override string ToString()
        {
            return string.Format(MenuItemInfo.JoinDisk(58609), StartDatime.ToString(MenuItemInfo.JoinDisk(58676)), this.Period.ToString(), EndDatime.ToString(MenuItemInfo.JoinDisk(58676)));
        }

        public bool Equals(CommandStream other)
        {
            return EndDatime.Equals(other.EndDatime) && Period.Equals(other.Period);
        }
    }
}
