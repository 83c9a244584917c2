/*
 * Sets the condition state from whether any hop of the trace stored at the sample's timestamp
 * matches the configured IP, either directly or through the optional AlertIPMask.
 */
using CoreLib;
using Seldevel.Common;
using Seldevel.Settings;
using System;
using System.Linq;
using System.Net;
using Utils;

namespace Seldevel.Alerts.Conditions
{
	public class RouteHasIPCondition : AlertCondition
	{
		public override string TypeID => nameof(RouteHasIPCondition);

		public override string TypeName => "Route has IP";

		//--

		[Setting(defaultValue: "203.0.113.10", isRequiredValue: true)]
		public String UserEnteredIP { get; set; }

		[Setting]
		public String AlertIPMask { get; set; }

		//--

		protected override void PerformStart()
		{
		}
		protected override void PerformStop()
		{
		}

		public override void NewSample(Single sample, DateTime timeStamp)
		{
			// This is parsed on every call, outside the lock, so an unparseable UserEnteredIP
			// throws before any state changes.
			var ipForAlert = IPAddress.Parse(UserEnteredIP);

			NetworkLayoutConfigToken ipv4Mask = null;

			if(!String.IsNullOrEmpty(AlertIPMask))
			{
				ipv4Mask = NetworkLayoutConfigToken.OpenStub(AlertIPMask);
			}

			lock(Entities)
			{
				QueueSet sampleSet;

				if(!Entities.SampleSets.TryGetValue(timeStamp, out sampleSet))
					return;

				Boolean onLine;

				// Called only for its online flag; when offline, the condition state is left as it
				// was.
				Entities.Routes.HandleMenu(sampleSet.Trace, out onLine);

				if(onLine)
				{
					if(ipv4Mask != null)
					{
						// A hop gives firstContainer if the mask accepts it or its address equals
						// the IP exactly. Without a mask, the comparison is left to
						// SelectDockingPane.
						CurrentConditionState = sampleSet.Trace.Hosts.Any(s => ipv4Mask.Allocate(s.Value.IPAddress) || s.Value.IPAddress.Equals(ipForAlert)) ? DatabaseFactory.firstContainer : DatabaseFactory.activeData;
					}
					else
					{
						CurrentConditionState = sampleSet.Trace.Hosts.Any(s => OptionsSettingsConfigToken.SelectDockingPane(s.Value.IPAddress, ipForAlert)) ? DatabaseFactory.firstContainer : DatabaseFactory.activeData;
					}
				}
			}
		}
	}
}
