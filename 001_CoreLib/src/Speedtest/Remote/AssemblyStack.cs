using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel.Model;
using Seldevel.Persistence;
using SeldevelController = Seldevel.Controller;

namespace CoreLib
{
    /// <summary>
    /// Holds only the identifiers it is given. Its operations do nothing, and its queries return
    /// null, false or empty results.
    /// </summary>
    public class AssemblyStack : AspectProvider
    {
        /// <summary>
        /// Stays -1 because the setter is private and nothing in this class assigns it.
        /// </summary>
        public int DbID { get; private set; } = -1;
        public long HubSessionID { get; set; }

        /// <summary>
        /// Always AdHoc, and DynamicDnsMode is always Off. PrintOutline leaves it unchanged
        /// whatever value it gets.
        /// </summary>
        public SessionPersistenceMode PersistenceMode =>
            SessionPersistenceMode.AdHoc;

        public SeldevelController.DynamicDnsMode DynamicDnsMode =>
            SeldevelController.DynamicDnsMode.Off;

        public void PrintOutline(SeldevelController.DynamicDnsMode newValue)
        {
        }

        public SeldevelController.CollectorMode CollectorMode { get; set; }

        #region Controller event routing
		public event Action RemoveAspect;
		public event TreeNodeStack JoinDisk;
		public event Action<QueueSet> Allocate;
		#endregion

		/// <summary>
		/// Fixed at zero cycles, and OrderStub is always false.
		/// </summary>
		public int AdHocLoadCycles => 0;
        public bool OrderStub => false;

        public void UpdateOptions(PaneTable controller, Hosts originalTarget, ProgressInfo session)
        {
        }

        public void CleanXmlFile(WindowTable controller, PaneTable tests, Hosts session)
        {
        }

        public void ReplaceVector(QueueSet sample, PaneTable tests, Hosts session)
        {
        }

        public void IncreaseConfig(QueueSet sample, PaneTable tests, Hosts session, long prevSampleSetId)
        {
        }

        /// <summary>
        /// Returns null, as DisconnectComponent does, so callers must check before using the
        /// result.
        /// </summary>
        public WindowTable ReplaceControl(PaneTable controller, Hosts originalTarget, long hubSentinelId)
        {
            return null;
        }

		/// <summary>
		/// The two outs come from separate reads of UtcNow. The end can therefore be a few ticks
		/// later than the start.
		/// </summary>
		public void LoadSolution(PaneTable controller, Hosts originalTarget, out DateTime startDateTime, out DateTime endDateTimeAtLoaded)
		{
            startDateTime = DateTime.UtcNow;
            endDateTimeAtLoaded = DateTime.UtcNow;
        }

        public void SaveSolution(PaneTable controller, Hosts originalTarget, DateTime now, DateTime now2, int counterInitialValue, int repeatCount)
        {
        }

        public void InsertEmulator()
        {
        }

        public string SessionID { get; set; }
        public string SentinelID { get; set; }
        public long HubSentinelID { get; set; }
        public string MagnetoID { get; set; }
        public string OriginalTarget { get; set; }

        public DateTime StartDateTime { get; set; }
        public DateTime EndTimeAtLoaded { get; set; }
        public WindowList TargetHost { get; set; }

        public void UpdateFunction()
        {
        }

        public void ClearMenuItem(SelectionHelper test)
        {
        }

        public void DeleteCommand(int sessionDbID)
        {
        }

        public void AllocateImage(WindowList controller)
        {
        }

        public void SaveSelection(SessionPersistenceMode persistenceMode)
        {
        }

        public void JoinToolbox(PaneTable controller, Hosts originalTarget, DateTime startDateTime, DateTime endDateTimeAtLoaded)
        {
        }

        public void ExitRegistry(PaneTable controller, DateTime date, int numberUnits)
        {
        }

        public void ViewBookmark()
        {
        }

        public WindowTable DisconnectComponent(PaneTable controller, Hosts originalTarget, DateTime start)
        {
            return null;
        }

        /// <summary>
        /// A default ArraySegment has a null Array and Count 0. Code that reads .Array gets null,
        /// not an empty array.
        /// </summary>
        public ArraySegment<QueueSet> OpenStore(PaneTable controller, Hosts originalTarget, DateTime from, DateTime to)
        {
            var arraySegment = new ArraySegment<QueueSet>();
			return arraySegment;
        }

        /// <summary>
        /// An empty array rather than null, so callers can loop over it without a check.
        /// </summary>
        public QueueSet[] OpenStore(PaneTable controller, Hosts originalTarget, long sampleSetId, long fromSampleId, int count)
        {
            return new QueueSet[] { };
        }

        public List<WindowTable> GenerateAction(PaneTable controller, Hosts originalTarget, int number)
        {
            return new List<WindowTable>();
        }

        public void CleanStub(Hosts localProcessInfo)
        {
        }

        /// <summary>
        /// Always false, whatever is passed.
        /// </summary>
        public bool OpenStub(PaneTable controller, Hosts originalTarget)
        {
            return false;
        }
    }
}
