/*
 * Plain window-layout records: WindowDetails carries the position, splitter, column and time-view
 * settings shared by trace and summary windows, and the two subclasses add what identifies their
 * content.
 */
namespace Seldevel.ViewModel
{
    public class TraceWindowDetails : WindowDetails
    {
        public TraceWindowDetails()
        {
        }

        public string SessionID { get; set; }
        /// <summary>
        /// Initialised to an empty list so callers can add IDs without a null check.
        /// </summary>
        public System.Collections.Generic.List<int> TimeGraphHostIDs { get; set; } = new System.Collections.Generic.List<int>();
    }

    public class SummaryWindowDetails : WindowDetails
    {
        public SummaryWindowDetails()
        {
        }

        public bool IsAllTargets { get; set; }
        /// <summary>
        /// Starts empty; each entry names a host by HostID and SessionID.
        /// </summary>
        public System.Collections.Generic.List<SummaryHostDetails> Items { get; set; } = new System.Collections.Generic.List<SummaryHostDetails>();
        public string SummaryUniqueID { get; set; }
        public double TraceInterval { get; set; }
    }

    public class SummaryHostDetails
    {
        public SummaryHostDetails()
        {
        }

        public int HostID { get; set; }
        public string SessionID { get; set; }
        public bool ShowTimeGraph { get; set; }
    }

    public class WindowDetails
    {
        public WindowDetails()
        {
        }

        public Seldevel.Common.SeldevelRect WindowPosition { get; set; }
        public float SplitterBarLocation { get; set; }
        public CoreLib.EmulatorResolver ColumnDisplayStates { get; set; }
        public System.TimeSpan TimeGraphViewPeriod { get; set; }
        public double FocusPeriod { get; set; }
    }
}
