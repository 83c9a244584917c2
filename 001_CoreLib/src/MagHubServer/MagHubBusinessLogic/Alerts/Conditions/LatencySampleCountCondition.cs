using Seldevel.Common;
using Seldevel.Settings;
using System;
using System.Linq;

namespace Seldevel.Alerts.Conditions
{
	public class LatencySampleCountCondition : AlertCondition
	{
		public override string TypeID => nameof(LatencySampleCountCondition);

		public override string TypeName => "Sample count";

		//--

		[Setting(defaultValue: 10, isRequiredValue: true)]
		public Int32 SamplesToExamine { get; set; }

		[Setting(defaultValue: 5, isRequiredValue: true)]
		public Int32 SamplesOver { get; set; }

		[Setting(defaultValue: 100f, isRequiredValue: true)]
		public Single OverMS { get; set; }

		//--

		protected override void PerformStart()
		{
		}
		protected override void PerformStop()
		{
		}

		public override void NewSample(Single sample, DateTime timeStamp)
		{
			lock(Collector.Entities)
			{
				var start = Collector.GetDataTemporals().Start;

				var now = DateTime.UtcNow;
				
				if(Collector.Entities.SampleSets.Count < SamplesToExamine)
				{
					//add an extra to make sure we don't miss anything at the edge
					if(Collector.Entities.Start > start)
						Collector.EnsureSampleRangeLoaded(Collector.Entities.Start - TimeSpan.FromMinutes(5), now, SamplesToExamine);
				}

				var samplesChecked = 0;
				var samplesOver = 0;

				var latestSamples = Collector.Entities.SampleSets.Reverse().TakeWhile(s => 
				{
					var latency = s.Value.GetLatencyMS(Host);

					if((latency > -1 || SampleSet.IsSpecialTTL(latency)))
						samplesChecked++;

					if((latency > OverMS || SampleSet.IsSpecialTTL(latency)))
						samplesOver++;

					return samplesChecked < SamplesToExamine;
				}).Count();

			

				if(samplesOver >= SamplesOver)
					CurrentConditionState = ConditionState.Active;
				else
					CurrentConditionState = ConditionState.Normal;
			}
		}
	}
}
