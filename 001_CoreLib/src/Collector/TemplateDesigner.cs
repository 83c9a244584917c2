/*
 * Holds one collector's trace settings and passes a time, the start flag and the pause threshold
 * to a stored callback.
 */
using System;
using Seldevel.PacketGenerator;

namespace CoreLib
{
	public class TemplateDesigner
	{
		public TemplateDesigner ()
		{
		}

		public long When { get; set; }

		public DateTime ForcePausedTreshold { get; set; }

		public PaneToken Callback { private get; set; }

		public string CollectorID { get; set; }

		public TimeSpan TraceInterval { get; set; }

		public int MostRecentHopCount { get; set; }

		public bool IsStartTrace { get; set; }

		public void InvokeCallback (TimeSpan When)
		{
			// Callback must be set first. The method's parameter hides the long When property, so
			// the property is never passed.
			Callback (When, IsStartTrace, ForcePausedTreshold);
		}
	}
}
