/*
 * Pairs an alert configuration with its host mask bindings and a count of targets; Masks cannot be
 * reassigned, but its list can be filled.
 */
using System.Collections.Generic;
using CoreLib;

namespace Seldevel.Alerts
{
	public class AlertConfigWithTargetInfo
	{
		public IList<HostMaskAlertBinding> Masks { get; } = new List<HostMaskAlertBinding>();

		public AlertConfig Config { get; set; }

		public int Targets { get; set; }
	}
}
