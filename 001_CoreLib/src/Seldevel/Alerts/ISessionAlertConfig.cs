using CoreLib;
using Remoting;

namespace Seldevel.Alerts
{
	public interface ISessionAlertConfig
	{
		int AlertID { get; }
		int HostID { get; }
	}

	[ConstructClass(ConstructType.ByValue)]
	public class SessionAlertConfig : ISessionAlertConfig
	{
		public SessionAlertConfig()
		{
		}

		public int AlertID { get; set; }

		public int HostID { get; set; }
	}
}
