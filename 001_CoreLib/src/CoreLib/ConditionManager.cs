/*
 * Holds the time window that a host's trace view shows, in UTC, and keeps it in step with an
 * interaction mode, the newest and oldest trace times, a time graph selection and a live-scrolling
 * flag. The focus window is a right-hand time plus a period, and its left edge is found by
 * subtracting the period. Setters store a value and raise their event only when it differs from
 * the stored one. Setters also cascade: a new MostRecentTrace can move TimeGraphRightTime, which
 * in TimeGraph mode moves FocusRightTime in turn.
 */
using System;
using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// A class to manage the state of a host's UI. In particular, for scrolling through trace data.
    /// For all date/times in UTC.
    /// </summary>
    public class ConditionManager
    {
        public enum PackageConverter
        {
            TimeGraph,
            ToDate,
            MostRecent,
            Custom
        }

        /// <summary>
        /// Only ToDate and TimeGraph have display text. The TimeGraph entry is a format pattern
        /// whose {0} is filled in by callers.
        /// </summary>
        private static Dictionary<PackageConverter, string> monthView = new Dictionary<PackageConverter, string>
        {
            {PackageConverter.ToDate, "To date"},
            {PackageConverter.TimeGraph, "Last {0}"}
        };

        public static string GetModeText(PackageConverter dataStore)
        {
            // MostRecent and Custom have no entry, so passing them makes the dictionary indexer
            // throw KeyNotFoundException.
            return monthView[dataStore];
        }

        public static PackageConverter? ParseMode(string dataStore)
        {
            // ToDate is tested first, so any text containing "to date" in any case maps to it
            // before the TimeGraph test runs.
            if (dataStore.IndexOf(monthView[PackageConverter.ToDate], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PackageConverter.ToDate;
            }
            // Formatting the pattern with an empty string leaves "Last ", so "last 15 minutes"
            // matches TimeGraph while text with neither phrase returns null.
            if (dataStore.IndexOf(string.Format(monthView[PackageConverter.TimeGraph], string.Empty), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PackageConverter.TimeGraph;
            }

            return null;
        }

        public event Action InteractionModeChanged;

        public bool InstantTraceGraphHostUpdates
        {
            // The && binds tighter than the ||, so ToDate and MostRecent always qualify, TimeGraph
            // qualifies only while live scrolling, and Custom never does.
            get { return InteractionMode == PackageConverter.ToDate || InteractionMode == PackageConverter.MostRecent || InteractionMode == PackageConverter.TimeGraph && IsLiveScrolling; }
        }

        private PackageConverter interactionMode;

        public PackageConverter InteractionMode
        {
            get { return interactionMode; }
            set
            {
                // This runs before the equality check, so assigning the current mode again while
                // in Custom or MostRecent still saves FocusPeriod.
                if (interactionMode == PackageConverter.Custom ||
                    interactionMode == PackageConverter.MostRecent)
                {
                    // Remember the period of the current mode as the default period for the next mode
                    DefaultFocusPeriod = FocusPeriod;
                }

                if (interactionMode != value)
                {
                    // The field is assigned before the focus is rebuilt, so FocusChanged handlers
                    // already see the new mode.
                    interactionMode = value;

                    if (value == PackageConverter.TimeGraph)
                        SyncFocusWithTimeGraph();
                    else if (value == PackageConverter.ToDate)
                        FocusOnWholeTrace();
                    else if (value == PackageConverter.MostRecent)
                    {
                        FocusRightTime = MostRecentTrace;
                        FocusPeriod = DefaultFocusPeriod;
                    }
                    else if (value == PackageConverter.Custom)
                        FocusPeriod = DefaultFocusPeriod;

                    // This event fires after the focus window has been rebuilt for the new mode.
                    if (InteractionModeChanged != null)
                        InteractionModeChanged();
                }
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so one FocusChanged event covers both the period and
        /// the right-time change instead of two.
        /// </summary>
        private void SyncFocusWithTimeGraph()
        {
            if (focusPeriod != TimeGraphPeriod || focusRightTime != TimeGraphRightTime)
            {
                focusPeriod = TimeGraphPeriod;
                focusRightTime = TimeGraphRightTime;

                if (FocusChanged != null)
                {
                    FocusChanged();
                }
            }
        }

        private void FocusOnWholeTrace()
        {
            // The user shouldn't know that they're scrolling through time more than the data we have available
            // We jump them to the most recent time here when they switch
            if (FocusRightTime != MostRecentTrace || FocusLeftTime != OldestTrace)
            {
                focusRightTime = MostRecentTrace;

                // With the oldest trace at 10:00 and the newest at 12:00, the right edge becomes
                // 12:00 and the period 2 hours, so FocusLeftTime is 10:00.
                focusPeriod = MostRecentTrace - OldestTrace;

                if (FocusChanged != null)
                {
                    FocusChanged();
                }
            }
        }

        public event Action MostRecentTraceChanged;

        private DateTime mostRecentTrace;

        public DateTime MostRecentTrace
        {
            get { return mostRecentTrace; }
            set
            {
                if (mostRecentTrace != value)
                {
                    mostRecentTrace = value;

                    // In MostRecent mode the focus right edge follows each new trace time. In
                    // ToDate mode the whole range is recomputed.
                    if (InteractionMode == PackageConverter.MostRecent)
                    {
                        FocusRightTime = value;
                    }
                    else if (InteractionMode == PackageConverter.ToDate)
                        FocusOnWholeTrace();

                    // If live scrolling and we're moving end time
                    if (IsLiveScrolling)
                        TimeGraphRightTime = value;

                    // This event is raised after all dependent focus and time graph updates have
                    // run.
                    if (MostRecentTraceChanged != null)
                        MostRecentTraceChanged();
                }
            }
        }

        private DateTime oldestTrace;

        public DateTime OldestTrace
        {
            get { return oldestTrace; }
            // No event is raised and the focus is not refreshed here. A ToDate focus only picks up
            // a new oldest time when MostRecentTrace changes or the mode is switched.
            set { oldestTrace = value; }
        }

        public event Action LiveScrollingChanged;

        private bool isLiveScrolling;

        public bool IsLiveScrolling
        {
            get { return isLiveScrolling; }
            set
            {
                if (isLiveScrolling != value)
                {
                    isLiveScrolling = value;

                    // Turning live scrolling on snaps the focus right edge to the newest trace in
                    // MostRecent or TimeGraph mode. Turning it off leaves the focus where it is.
                    if (IsLiveScrolling)
                    {
                        if (InteractionMode == PackageConverter.MostRecent ||
                            InteractionMode == PackageConverter.TimeGraph)
                        {
                            FocusRightTime = MostRecentTrace;
                        }
                    }
                    
                    if (LiveScrollingChanged != null)
                        LiveScrollingChanged();
                }
            }
        }

        public event Action TimeGraphChanged;

        private DateTime timeGraphRightTime;

        public DateTime TimeGraphRightTime
        {
            get { return timeGraphRightTime; }
            set
            {
                if (timeGraphRightTime != value)
                {
                    timeGraphRightTime = value;

                    // Only TimeGraph mode ties the focus to the time graph. Other modes just raise
                    // TimeGraphChanged.
                    if (InteractionMode == PackageConverter.TimeGraph)
                    {
                        FocusRightTime = value;
                    }

                    if (TimeGraphChanged != null)
                        TimeGraphChanged();
                }
            }
        }

        private TimeSpan timeGraphPeriod;

        public TimeSpan TimeGraphPeriod
        {
            get { return timeGraphPeriod; }
            set
            {
                if (timeGraphPeriod != value)
                {
                    timeGraphPeriod = value;

                    if (InteractionMode == PackageConverter.TimeGraph)
                    {
                        FocusPeriod = value;
                    }

                    // Period and right-time changes share this one event.
                    if (TimeGraphChanged != null)
                        TimeGraphChanged();
                }
            }
        }

        public DateTime TimeGraphLeftTime
        {
            get
            {
                // MinValue stands for "not set" and is returned unchanged, which keeps the
                // subtraction from going below DateTime.MinValue. For example, a right time of
                // 12:00 with a 30-minute period gives 11:30.
                return TimeGraphRightTime == DateTime.MinValue ? DateTime.MinValue : TimeGraphRightTime.Subtract(TimeGraphPeriod);
            }
        }

        public event Action FocusChanged;

        private DateTime focusRightTime;

        public DateTime FocusRightTime
        {
            get { return focusRightTime; }
            set
            {
                if (focusRightTime != value)
                {
                    focusRightTime = value;

                    if (FocusChanged != null)
                    {
                        FocusChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Has no event. It holds the period to restore when entering MostRecent or Custom mode.
        /// </summary>
        private TimeSpan defaultFocusPeriod;

        public TimeSpan DefaultFocusPeriod
        {
            get { return defaultFocusPeriod; }
            set { defaultFocusPeriod = value; }
        }

        private TimeSpan focusPeriod;

        public TimeSpan FocusPeriod
        {
            get { return focusPeriod; }
            set
            {
                if (focusPeriod != value)
                {
                    focusPeriod = value;

                    if (FocusChanged != null)
                    {
                        FocusChanged();
                    }
                }
            }
        }

        public DateTime FocusLeftTime
        {
            get
            {
                // Uses the same MinValue handling as TimeGraphLeftTime.
                return FocusRightTime == DateTime.MinValue ? DateTime.MinValue : FocusRightTime.Subtract(FocusPeriod);
            }
        }

        /// <summary>
        /// Generates a subtitle to show on the UI for the focused period.
        /// </summary>
        /// <param name="startTime">Time to show as the start if it is later than the start of the focused period</param>
        /// <returns></returns>
        public string GetSubtitle(DateTime startTime)
        {
            // Returns an empty string unless both focus edges are real times, not MinValue or
            // MaxValue.
            if (FocusLeftTime != DateTime.MinValue && FocusLeftTime != DateTime.MaxValue)
            {
                if (FocusRightTime != DateTime.MinValue && FocusRightTime != DateTime.MaxValue)
                {
                    DateTime leftTime;

                    // If they're scrolling into the future, assume they want to view current time
                    if (startTime != DateTime.MinValue && startTime.CompareTo(FocusLeftTime) > 0)
                    {
                        leftTime = startTime.ToLocalTime();
                    }
                    else
                    {
                        leftTime = FocusLeftTime.ToLocalTime();
                    }

                    DateTime rightTime = FocusRightTime.ToLocalTime();

                    // A span of more than an hour sets this flag for both ends. For example, 09:00
                    // to 12:00 local gives 3 hours, so the flag is true.
                    bool localDateOnly = rightTime - leftTime > TimeSpan.FromHours(1);
                    // Each end also passes whether it lies more than a day before the current
                    // local time.
                    return string.Format("The authentication log for {0} to {1}.", ResourceQueue.OrderStub(leftTime, DateTime.Now - leftTime > TimeSpan.FromDays(1), localDateOnly), ResourceQueue.OrderStub(rightTime, DateTime.Now - rightTime > TimeSpan.FromDays(1), localDateOnly));
                }
            }

            return string.Empty;
        }

        public void Reset()
        {
            // Writes the fields directly, so no events fire. Mode, periods and live scrolling are
            // left as they are. Afterwards both left-time properties return MinValue and
            // GetSubtitle returns an empty string.
            timeGraphRightTime = DateTime.MinValue;
            focusRightTime = DateTime.MinValue;
            mostRecentTrace = DateTime.MinValue;
            oldestTrace = DateTime.MinValue;
        }
    }
}
