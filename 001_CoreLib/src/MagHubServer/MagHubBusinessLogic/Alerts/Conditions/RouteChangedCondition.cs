using Seldevel.Settings;
using System;
using System.Linq;
using MetaUI;
using Utils;
using Seldevel.Common;

namespace Seldevel.Alerts.Conditions
{
	public class RouteChangedCondition : AlertCondition
	{
		public override string TypeID => nameof(RouteChangedCondition);

		public override string TypeName => "Route changed";

		//--

		[Setting]
		public String RouteMask { get; set; }

		//--

		[MetaSettingIgnore]
		public Route PreviousRoute { get; set; }

		//--

		protected override void PerformStart()
		{

		}
		protected override void PerformStop()
		{
		}

		public override void NewSample(Single sample, DateTime timeStamp)
		{
			NetworkLayoutConfigToken ipv4Mask = null;

			if(!String.IsNullOrEmpty(RouteMask))
			{
				ipv4Mask = NetworkLayoutConfigToken.OpenStub(RouteMask);
			}

			lock(Collector.Entities)
			{
				SampleSet sampleSet;

				if(!Collector.Entities.SampleSets.TryGetValue(timeStamp, out sampleSet))
					return;

				Boolean onLine;

				var route = Collector.Entities.Routes.Change(sampleSet.Route, out onLine);

				if(!onLine)
					return;

				if(PreviousRoute != null)
				{
					if(PreviousRoute != sampleSet.Route)
					{
						//if the IP mask isn't restricted, any single route hop change activates this alert
						foreach(var kvp in sampleSet.Route.Hosts)
						{
							if(!PreviousRoute.Hosts.Contains(kvp))
							{
								if(ipv4Mask != null)
								{
									//a changed route hop that IS part of our route mask doesn't generate an alert here
									CurrentConditionState = ipv4Mask.Allocate(kvp.Value.IPAddress) ? ConditionState.Normal : ConditionState.Active;

									if(CurrentConditionState == ConditionState.Active)
									{
										PreviousRoute = sampleSet.Route;
										return;
									}
								}
								else
								{
									PreviousRoute = sampleSet.Route;
									CurrentConditionState = ConditionState.Active;
									return;
								}
							}
						}

						CurrentConditionState = ConditionState.Normal;

						return;
					}
				}

				CurrentConditionState = ConditionState.Normal;
				PreviousRoute = sampleSet.Route;

			}
		}
	}
}
