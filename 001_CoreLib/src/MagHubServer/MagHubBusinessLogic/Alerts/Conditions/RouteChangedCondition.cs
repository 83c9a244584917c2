/*
 * Remembers the route of each online trace and sets the condition state when a new trace brings in
 * hops that were not in the remembered route, optionally ignoring new hops inside RouteMask.
 */
using CoreLib;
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
		public WindowTable PreviousRoute { get; set; }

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

			lock(Entities)
			{
				QueueSet sampleSet;

				// Only a sample set stored under exactly this timestamp is examined. A missing set
				// or an offline route leaves both the state and the remembered route as they were.
				if(!Entities.SampleSets.TryGetValue(timeStamp, out sampleSet))
					return;

				Boolean onLine;

				var route = Entities.Routes.HandleMenu(sampleSet.Trace, out onLine);

				if(!onLine)
					return;

				if(PreviousRoute != null)
				{
					if(PreviousRoute != sampleSet.Trace)
					{
						//if the IP mask isn't restricted, any single route hop change activates this alert
						foreach(var kvp in sampleSet.Trace.Hosts)
						{
							if(!PreviousRoute.Hosts.Contains(kvp))
							{
								if(ipv4Mask != null)
								{
									//a changed route hop that IS part of our route mask doesn't generate an alert here
									CurrentConditionState = ipv4Mask.Allocate(kvp.Value.IPAddress) ? DatabaseFactory.activeData : DatabaseFactory.firstContainer;

									if(CurrentConditionState == DatabaseFactory.firstContainer)
									{
										PreviousRoute = sampleSet.Trace;
										return;
									}
								}
								else
								{
									PreviousRoute = sampleSet.Trace;
									CurrentConditionState = DatabaseFactory.firstContainer;
									return;
								}
							}
						}

						// This is reached when every new hop lies inside the mask. PreviousRoute
						// is left unchanged, so the next sample compares against the older route
						// again.
						CurrentConditionState = DatabaseFactory.activeData;

						return;
					}
				}

				CurrentConditionState = DatabaseFactory.activeData;
				PreviousRoute = sampleSet.Trace;

			}
		}
	}
}
