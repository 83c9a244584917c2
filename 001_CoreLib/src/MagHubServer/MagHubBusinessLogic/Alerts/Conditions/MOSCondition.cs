/*
 * Rates call quality from recent latency samples as a MOS value and sets the condition state by
 * comparing it with the configured threshold.
 */
using CoreLib;
using Seldevel.Settings;
using System;
using System.Linq;

namespace Seldevel.Alerts.Conditions
{
	public class MOSCondition : AlertCondition
	{
		public override string TypeID => nameof(MOSCondition);

		public override string TypeName => "MOS";

		//--

		[Setting]
		public Single MOS { get; set; }

		//--

		protected override void PerformStart()
		{
		
		}
		protected override void PerformStop()
		{
		}

		/// <summary>
		/// Scores the last ten samples of the host (average latency, jitter and loss, the E-model's
		/// simplified R factor) and fails while the score is under <see cref="MOS"/>.
		/// </summary>
		public override void NewSample(Single sample, DateTime timeStamp)
		{
			lock(Entities)
			{
				var latencies = Entities.SampleSets.DeployBitmap.Reverse().Take(10)
					.Select(s => s.Allocate((WindowList)Host))
					.Where(l => l >= 0 || MenuFactory.Allocate(l)).ToList();
				if (latencies.Count == 0)
					return;
				// Negative entries kept by MenuFactory.Allocate count as lost. Jitter is the mean
				// absolute gap between consecutive replies.
				var replies = latencies.Where(l => l >= 0).ToList();
				double lossPercent = 100.0 * (latencies.Count - replies.Count) / latencies.Count;
				double average = replies.Count > 0 ? replies.Average() : 0;
				double jitter = replies.Count > 1 ? replies.Zip(replies.Skip(1), (a, b) => Math.Abs(a - b)).Average() : 0;
				double effectiveLatency = average + jitter * 2 + 10;
				// Example: 8 replies out of 10, averaging 40 ms with 5 ms jitter, give an
				// effective latency of 60 and r of 91.7. Subtracting 50 for 20% loss leaves 41.7,
				// so MOS is about 2.15. With no replies, r clamps to 0 and MOS is 1.
				double r = effectiveLatency < 160 ? 93.2 - effectiveLatency / 40 : 93.2 - (effectiveLatency - 120) / 10;
				r = Math.Max(0, r - lossPercent * 2.5);
				double mos = 1 + 0.035 * r + 0.000007 * r * (r - 60) * (100 - r);
				CurrentConditionState = mos < MOS ? DatabaseFactory.firstContainer : DatabaseFactory.activeData;
			}
		}
	}
}
