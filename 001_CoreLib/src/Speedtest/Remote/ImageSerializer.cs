using System;
using Seldevel.Model;
using Seldevel.Persistence;
using SeldevelController = Seldevel.Controller;

namespace CoreLib
{
    /// <summary>
    /// Reading the three storage properties throws InvalidOperationException. Every query returns
    /// empty, null, 0 or false.
    /// </summary>
    public class ImageSerializer : DriveEventArgs, IDisposable
    {
        public PcitureFactory AggregateSampleRequests => throw new InvalidOperationException();
        public MenuItemService AlertConfigStorage => throw new InvalidOperationException();
        public GroupInvoker SquadStorage => throw new InvalidOperationException();

        public ImageSerializer()
        {
        }

        #region Controller event routing
		public event Action<Exception> JoinDisk;
		public event PcitureStack RemoveAspect;
		public event PcitureStack Allocate;
		public event ClientAttribute OrderStub;
		#endregion

		/// <summary>
		/// Copies five values into the new AssemblyStack, with sessionUniqueID landing in
		/// OriginalTarget. hubSentinelID and collectorMode are not copied.
		/// </summary>
		public AspectProvider UpdateOptions(string sessionID, string sessionUniqueID, string magnetoID = "", string sentinelID = "", long hubSessionID = 0, long hubSentinelID = 0, SeldevelController.CollectorMode collectorMode = SeldevelController.CollectorMode.Local)
        {
            return new AssemblyStack
            {
                SessionID = sessionID,
                OriginalTarget = sessionUniqueID,
                MagnetoID = magnetoID,
                SentinelID = sentinelID,
                HubSessionID = hubSessionID
            };
        }

        public string SaveSolution(string s)
        {
            return null;
        }

        /// <summary>
        /// Nothing is held, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public bool OpenStub()
        {
            return false;
        }

        public ISessionSnapshot[] LoadSolution()
        {
            return new ISessionSnapshot[0];
        }

        public ISessionSyncState[] OpenStore(string sessionUniqueID)
        {
            return new ISessionSyncState[0];
        }

        public ISessionSnapshot[] ReplaceControl(string sessionUniqueID)
        {
            return new ISessionSnapshot[0];
        }

        /// <summary>
        /// A new ConnectionOptions with every property at its default, whatever sessionUniqueID is.
        /// </summary>
        public ConnectionOptions UpdateFunction(string sessionUniqueID)
        {
            return new ConnectionOptions();
        }

        public void DeleteCommand(int sessionDbID)
        {
        }

        public string[] ViewBookmark()
        {
            return new string[0];
        }

        /// <summary>
        /// createSampleSet has no effect, and the result carries no SessionID.
        /// </summary>
        public AspectProvider ClearMenuItem(string sessionID, bool createSampleSet)
        {
            return new AssemblyStack();
        }

        public void SelectDockingPane(MenuItemManager act, DiskCollection sampleSet, bool complete)
        {
        }

        public long GenerateAction(string sessionID)
        {
            return 0L;
        }
    }
}
