/*
 * Pairs an alert ID with a host ID; TemplateLoader returns these per session.
 */
using CoreLib;
using Remoting;

namespace Seldevel.Alerts
{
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
