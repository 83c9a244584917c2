/*
 * Persistence record for a squad whose derived flags come from its state: deletable only while not
 * running, and default or sentinel status read from the description text.
 */
using Remoting;
using System;
using System.Text.RegularExpressions;

namespace Seldevel.Persistence
{
	[ConstructClass((ConstructType)3)]
	public class Squad : ISquad
	{
		public int DbID { get; set; }

		public Guid Guid { get; set; }

		public DateTime CreatedTimestamp { get; set; }

		public string Description { get; set; }

		public bool IsCurrentlyRunning { get; set; }

		public bool Deletable
		{
			get
			{
				return !IsCurrentlyRunning;
			}
		}

		public bool IsNewlyCreated { get; set; }

		/// <summary>
		/// Any description starting with "Scan of " counts, e.g. "Scan of 12 targets."; a null
		/// Description throws from the regex.
		/// </summary>
		public bool HasDefaultDescription
		{
			get
			{
				if (!_defaultDescriptionRegex.IsMatch(Description))
				{
					return Description.StartsWith("Scan of ");
				}
				return true;
			}
		}

		public bool IsSentinelSquad
		{
			get
			{
				return Description.Equals("Sentinel scan");
			}
		}

		private static readonly Regex _defaultDescriptionRegex = new Regex("^Scan of [0-9]+ targets\\.?$");
	}
}
