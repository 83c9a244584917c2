using System.Collections.Generic;
using System.Threading.Tasks;
using Remoting;
using Seldevel.Model;

namespace Seldevel.Controller
{
	/// <summary>A client's handle on a summary served by <see cref="CoreLib.FileInvoker"/>, and the form a summary travels in.</summary>
	[ConstructClass(ConstructType.All)]
	public class SummaryProxy : Remotable, ISummary
	{
		public static implicit operator SummaryProxy(CoreLib.FileInvoker summary)
		{
			return new SummaryProxy
			{
				ContractID = summary.ContractID,
				Hosts = summary.Hosts,
				IsAllTargets = summary.IsAllTargets,
				UniqueID = summary.UniqueID,
				Name = summary.Name,
				DbID = summary.DbID,
				ConfigurationID = summary.ConfigurationID,
			};
		}

		public static implicit operator CoreLib.FileInvoker(SummaryProxy proxy)
		{
			return null;
		}

		public List<ISummaryItem> Hosts { get; set; }
		public bool IsAllTargets { get; set; }
		public string UniqueID { get; set; }
		public string Name { get; set; }
		public int DbID { get; set; }
		public string ConfigurationID { get; set; }

		public event CoreLib.EmulatorLoader TraceHopEvent { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.DockingPaneSite HostNameResolved { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.ClientHelper TargetHostChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.PcitureInfo SummaryChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.DockingPaneSet SummaryRenamed { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.AssistantDictionary CollectorConfigurationChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.MemorySettings CollectorStatusChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
		public event CoreLib.ClientConverter CollectorTraceIntervalChanged { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }

		public void SetConfigID(string configID)
		{
			ConfigurationID = configID;
			DoRemoteFunction(GetMemberName(), configID);
		}

		public Task SetConfigIDAsync(string configID)
		{
			ConfigurationID = configID;
			return DoRemoteFunctionAsync(GetMemberName(), configID);
		}

		public void AddHost(string collectorID, int hostID) => DoRemoteFunction(GetMemberName(), collectorID, hostID);

		public void RemoveHost(string collectorID, int hostID) => DoRemoteFunction(GetMemberName(), collectorID, hostID);

		public void RemoveAllHostsFromSession(string sessionID) => DoRemoteFunction(GetMemberName(), sessionID);

		public void SetName(string newName)
		{
			Name = newName;
			if (Transport != null) // protobuf-net sets Name through SetName while the proxy is read, before it has a transport
				DoRemoteFunction(GetMemberName(), newName);
		}

		public bool AnyRequireEntireDataAggregation() => DoRemoteFunction<bool>(GetMemberName());
	}
}
