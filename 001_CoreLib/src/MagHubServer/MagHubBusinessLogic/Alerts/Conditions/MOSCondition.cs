using Seldevel.Settings;
using System;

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
	}
}
