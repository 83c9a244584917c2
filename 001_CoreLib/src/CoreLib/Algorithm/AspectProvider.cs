/*
 * Declares a contract for an object that carries session, hub, sentinel and magneto identifiers
 * along with collector, persistence and dynamic DNS modes, raises three events, and offers
 * operations that mostly take a PaneTable and a Hosts pair. PersistenceMode and DynamicDnsMode
 * have no setters; SaveSelection and PrintOutline accept values of those same two types.
 */
using System;

namespace CoreLib
{
	public interface AspectProvider
	{
		event TreeNodeStack JoinDisk;

		/// <summary>
		/// DbID is the only identifier here without a setter; the session, hub, sentinel and
		/// magneto IDs can all be reassigned through this interface.
		/// </summary>
		int DbID
		{
			get;
		}

		string SessionID
		{
			get;
			set;
		}

		long HubSessionID
		{
			get;
			set;
		}

		string SentinelID
		{
			get;
			set;
		}

		long HubSentinelID
		{
			get;
			set;
		}

		string MagnetoID
		{
			get;
			set;
		}

		Seldevel.Controller.CollectorMode CollectorMode
		{
			get;
			set;
		}

		Seldevel.Persistence.SessionPersistenceMode PersistenceMode
		{
			get;
		}

		event Action RemoveAspect;

		event Action<QueueSet> Allocate;

		void SaveSelection(Seldevel.Persistence.SessionPersistenceMode persistenceMode);

		bool OpenStub(PaneTable paneTable, Seldevel.Model.Hosts hosts);

		Seldevel.Controller.DynamicDnsMode DynamicDnsMode
		{
			get;
		}

		void PrintOutline(Seldevel.Controller.DynamicDnsMode dynamicDns);

		int AdHocLoadCycles
		{
			get;
		}

		string OriginalTarget
		{
			get;
			set;
		}

		void UpdateOptions(PaneTable paneTable, Seldevel.Model.Hosts hosts, Seldevel.Model.ProgressInfo progress);

		void ViewBookmark();

		void CleanXmlFile(WindowTable windowTable, PaneTable paneTable, Seldevel.Model.Hosts hosts);

		void IncreaseConfig(QueueSet sampleSet, PaneTable paneTable, Seldevel.Model.Hosts hosts, long value);

		void ReplaceVector(QueueSet sampleSet, PaneTable paneTable, Seldevel.Model.Hosts hosts);

		/// <summary>
		/// The OpenStore overloads differ by range type: long bounds with a count return an array,
		/// while DateTime bounds return an ArraySegment, which is an offset and count window over
		/// an underlying array, so writes through it reach that array.
		/// </summary>
		QueueSet[] OpenStore(PaneTable paneTable, Seldevel.Model.Hosts hosts, long start, long end, int count);

		System.ArraySegment<QueueSet> OpenStore(PaneTable paneTable, Seldevel.Model.Hosts hosts, DateTime start, DateTime end);

		/// <summary>
		/// The range comes back through out parameters, which an implementation must assign before
		/// it returns; SaveSolution and JoinToolbox accept a DateTime pair of the same shape.
		/// </summary>
		void LoadSolution(PaneTable paneTable, Seldevel.Model.Hosts hosts, out DateTime start, out DateTime end);

		WindowTable ReplaceControl(PaneTable paneTable, Seldevel.Model.Hosts hosts, long value);

		System.Collections.Generic.List<WindowTable> GenerateAction(PaneTable paneTable, Seldevel.Model.Hosts hosts, int count);
		void SaveSolution(PaneTable paneTable, Seldevel.Model.Hosts hosts, DateTime start, DateTime end, int offset, int count);

		void CleanStub(Seldevel.Model.Hosts hosts);

		WindowTable DisconnectComponent(PaneTable paneTable, Seldevel.Model.Hosts hosts, DateTime time);

		void JoinToolbox(PaneTable paneTable, Seldevel.Model.Hosts hosts, DateTime start, DateTime end);

		void ClearMenuItem(SelectionHelper selection);

		void DeleteCommand(int value);

		void InsertEmulator();

		void UpdateFunction();
		bool OrderStub
		{
			get;
		}

		void AllocateImage(WindowList host);
	}
}
