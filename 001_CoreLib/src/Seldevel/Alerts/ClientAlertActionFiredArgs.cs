/*
 * Carries what a client needs when an alert action fires: the alert's ID and name, the host and
 * session, the action's ID, type and serialized form, whether the condition passed, whether its
 * state changed, and the trace event data.
 */
using Seldevel.Model;
using CoreLib;
using Remoting;

namespace Seldevel.Alerts
{
	[ConstructClass(ConstructType.ByValue)]
	public class ClientAlertActionFiredArgs : IClientAlertActionEventArgs
	{
		public ClientAlertActionFiredArgs()
		{
		}

		public int AlertID { get; set; }

		public string AlertName { get; set; }

		public int HostID { get; set; }

		public string SessionID { get; set; }

		public int AlertActionID { get; set; }

		public string AlertActionType { get; set; }

		public string SerializedAlertAction { get; set; }

		public bool ConditionStatePassed { get; set; }

		public bool ConditionStateChanged { get; set; }

		public ITraceEventArgs TraceEventArgs { get; set; }
	}


}
