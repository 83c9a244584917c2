using System;
using Remoting;

namespace Seldevel.Common
{
	/// <summary>
	/// Represents a range from one DateTime to another.
	/// </summary>
	[ConstructClass(ConstructType.Full)]
	public class DateTimeRange: IDateTimeRange
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DateTimeRange"/> class.
		/// </summary>
		/// <param name="start">The start.</param>
		/// <param name="end">The end.</param>
		public DateTimeRange ( DateTime start, DateTime end )
		{
			// No check that start precedes end; both are stored as given.
			Start = start;
			End = end;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DateTimeRange"/> class.
		/// </summary>
		public DateTimeRange ()
		{ }

		#region Properties
		/// <summary>
		/// Both stay at DateTime.MinValue when the parameterless constructor is used.
		/// </summary>
		public DateTime Start{
			get;
			set;
		}

		public DateTime End{
			get;
			set;
		}

		#endregion
	} // class
} // ns
