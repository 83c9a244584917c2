using Newtonsoft.Json.Linq;
using System;
using Seldevel.Controller;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Describes an action that an alert can perform when a condition is met.
	/// </summary>
	public class AlertActionType
	{
		public string ID;
		public string Name;
		public string Path;
		public JObject Package;
		/// <summary>
		/// Start and Stop track state per instance, so each alert needs its own action object.
		/// </summary>
		public Func<AlertAction> Constructor;
		public string EditorIncludeFilename;
		public string MetaIncludeFilename;
		public string ClientJSFilename;

    }

	/// <summary>
	/// Describes a condition that an alert can evaluate.
	/// </summary>
	public class AlertConditionType
	{
		public string ID;
		public string Name;
		public string Path;
		public JObject Package;
        /// <summary>
        /// The same rule applies to conditions: one instance per alert.
        /// </summary>
        public Func<AlertCondition> Constructor;
		public string EditorIncludeFilename;
		public string MetaIncludeFilename;
		public string ClientJSFilename;

    }
}
