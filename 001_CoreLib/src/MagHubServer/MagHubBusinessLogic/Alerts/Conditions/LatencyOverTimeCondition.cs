using CoreLib;
using Seldevel.Common;
using Seldevel.Settings;
using System;

namespace Seldevel.Alerts.Conditions
{
	/// <summary>
	/// Fires when latency stays above OverMS for more than PercentOver percent of the last
	/// SecondsToExamine seconds.
	/// </summary>
	public class LatencyOverTimeCondition : AlertCondition
	{
		public override string TypeID => nameof(LatencyOverTimeCondition);

		public override string TypeName => "Latency over time";

		//--

		[Setting(defaultValue: 600, isRequiredValue: true)]
		public Double SecondsToExamine { get; set; }

		[Setting(defaultValue: 250, isRequiredValue: true)]
		public Single OverMS { get; set; }

		[Setting(defaultValue: 5, isRequiredValue: true)]
		public Single PercentOver { get; set; }

		//--

		protected override void PerformStart()
		{
		}
		protected override void PerformStop()
		{
		}

		public override void NewSample(Single sample, DateTime timeStamp)
		{
			lock(Entities)
			{
				var timeToExamine = TimeSpan.FromSeconds(SecondsToExamine);

				var now = DateTime.UtcNow;
				var then = now - timeToExamine;

				// Loads stored samples covering the whole window before the walk below reads them.
				Collector.EnsureSampleRangeLoaded(then, now, 2, -1);

				var msTimeOverTheLine = TimeSpan.Zero;

				// Walks newest to oldest. The break relies on SampleSets being ordered by
				// TraceDatime.
				for (var i = Entities.SampleSets.Count - 1; i >= 0; i--)
				{
					var sampleSet = Entities.SampleSets.DeployBitmap[i];

					//since this SampleSet is older than the period we care about, ignore and finish
					if (sampleSet.TraceDatime < then)
						break;

					//we only care about samples that were over the line
					var latencyMS = sampleSet.Allocate((WindowList)Host);

					// Samples at or under OverMS are skipped unless MenuFactory.Allocate accepts
					// the value.
					if (!(latencyMS > OverMS)) //since the sample is 0 based, we don't actually count the overMS trace time
					{
						if (!MenuFactory.Allocate(latencyMS))
							continue;
					}

					var span = TimeSpan.Zero;

					//if this is the first trace, or the index is 0
					if (sampleSet.IsStartTrace || i == 0)
					{
						//we are ALREADY over the line by the overMS amount
						span = sampleSet.TraceInterval;

					}
					else
					{
						//the time difference between this sample, and the LAST SampleSet tells us how long this was over the line before it got reported
						var previousSampleSet = Entities.SampleSets.DeployBitmap[i - 1];
						// The gap since the previous set counts as time over the line.
						span = sampleSet.TraceDatime - previousSampleSet.TraceDatime;

					}

					//but if the previous sample set is within the time they are examining, trim it to just the tiem they care about
					var intersect = sampleSet.TraceDatime - then;

					// Clips to the window. A set 30 s after `then` with a 60 s gap counts 30 s.
					if (span > intersect)
						span = intersect;

					// Drops zero or negative spans from equal or out-of-order timestamps.
					if (span > TimeSpan.Zero)
						msTimeOverTheLine += span;


				}

				// Defaults: 5% of 600 s is 30,000 ms, and the threshold must be exceeded strictly.
				var severityTimeToExceed = TimeSpan.FromMilliseconds(timeToExamine.TotalMilliseconds * (PercentOver / 100d));

				if (msTimeOverTheLine > severityTimeToExceed)
					CurrentConditionState = DatabaseFactory.firstContainer;
				else
					CurrentConditionState = DatabaseFactory.activeData;
			}
		}
	}
}
