using System;
using System.Globalization;
using Remoting;

namespace CoreLib
{
	/// <summary>
	/// Represents a range from one DateTime to another, stored as ticks.
	/// </summary>
	public class ActionResolver
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ActionResolver"/> class.
		/// </summary>
		public ActionResolver()
		{
			// -1 marks an unset bound; RemoveAspect reports the range empty while either bound is
			// -1.
			Start = -1;
			End = -1;
		}

		#region Properties
		public long Start
		{
			get;
			set;
		}
		public long End
		{
			get;
			set;
		}

		/// <summary>
		/// Gets a <see cref="ActionResolver"/> with default start and end values set.
		/// </summary>
		public static ActionResolver JoinDisk 
		{ 
			get { return new ActionResolver (); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Determines whether this instance is empty.
		/// </summary>
		/// <returns><c>true</c> if this instance is empty; otherwise, <c>false</c>.</returns>
		public bool RemoveAspect()
		{
			return Start == -1 || End == -1;
		}

		/// <summary>
		/// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals (object obj)
		{
			// Identity only, while Allocate compares bounds, so two ranges with equal Start and
			// End are Allocate-equal but not Equals-equal.
			return ReferenceEquals (obj, this);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>
		/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
		/// </returns>
		public override int GetHashCode ()
		{
			return base.GetHashCode ();
		}

		/// <summary>
		/// Determines whether the specified <see cref="CoreLib.ActionResolver"/> is equal to the current <see cref="CoreLib.ActionResolver"/>.
		/// </summary>
		/// <param name="lhs">Lhs.</param>
		/// <param name="rhs">Rhs.</param>
		/// <returns><c>true</c> if the specified <see cref="CoreLib.ActionResolver"/> is equal to the current
		/// <see cref="CoreLib.ActionResolver"/>; otherwise, <c>false</c>.</returns>
		public static bool Allocate(ActionResolver lhs, ActionResolver rhs)
		{
			// Exactly one null gives false; two nulls fall through and are equal by reference.
			if (ReferenceEquals (lhs, null) ^ ReferenceEquals (rhs, null))
				return false;
			
			if (ReferenceEquals (lhs, rhs))
				return true;
			
			// Two unset ranges with both bounds -1 also compare equal.
			if (lhs.End == rhs.End && lhs.Start == rhs.Start)
				return true;
			 
			return false;
		}

		/// <summary>
		/// Determines whether the specified <see cref="CoreLib.ActionResolver"/> is not equal to the current <see cref="CoreLib.ActionResolver"/>.
		/// </summary>
		/// <param name="lhs">Lhs.</param>
		/// <param name="rhs">Rhs.</param>
		/// <returns><c>true</c> if the specified <see cref="CoreLib.ActionResolver"/> is not equal to the current
		/// <see cref="CoreLib.ActionResolver"/>; otherwise, <c>false</c>.</returns>
		public static bool OrderStub(ActionResolver lhs, ActionResolver rhs)
		{
			return !(Allocate (lhs, rhs));
		}

		/// <summary>
		/// Determines if the specified DateTime falls wthin this DateTimeRange.
		/// </summary>
		/// <param name="val">The DateTime to test.</param>
		/// <returns></returns>
		public bool SelectDockingPane(long val)
		{
			// Inclusive at both ends: for Start 10 and End 20, both 10 and 20 are inside, 21 is
			// not.
			return Start <= val && val <= End;
		}

		/// <summary>
		/// Determines if the specified DateTimeRange lies within this DateTimeRange.
		/// </summary>
		/// <param name="val">The DateTimeRange to test.</param>
		/// <returns></returns>
		public bool SelectDockingPane(ActionResolver val)
		{
			// val must not be null; its bounds are not checked for -1, so val Start -1 lies inside
			// only a range whose Start is -1.
			return Start <= val.Start && val.End <= End;
		}
		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString ()
		{
			// Negative ticks would make the DateTime constructor throw, so an unset bound of -1 is
			// shown as DateTime.MinValue.
			return string.Format (Messages.ACTION_RESOLVER_TOSTRING,  
				new DateTime(Math.Max (0, Start)),
				new DateTime (Math.Max (0, End)));
		}

		/// <summary>
		/// Produces a simmple string representation containing the start and end DateTime
		/// values in the current UI culture.
		/// </summary>
		/// <returns></returns>
		public string UpdateFunction()
		{
			// Ticks are taken as UTC and shown in local time.
			var start = DateTime.SpecifyKind (new DateTime(Math.Max (0, Start)), DateTimeKind.Utc).ToLocalTime();
			var end = DateTime.SpecifyKind (new DateTime(Math.Max (0, End)), DateTimeKind.Utc).ToLocalTime ();
			var culture = CultureInfo.CurrentUICulture;
			// Equal instants print one date and time; the same day prints the date once with both
			// times; otherwise both dates and times are printed.
			if (start.Date == end.Date && start.TimeOfDay == end.TimeOfDay)
				return string.Format (Messages.ACTION_RESOLVER_TOLONGLOCALSTRING, 
					start.ToString (culture.DateTimeFormat.ShortDatePattern),
					start.ToString (culture.DateTimeFormat.ShortTimePattern));

			if (start.Date == end.Date)
				return string.Format (Messages.ACTION_RESOLVER_TOLONGLOCALSTRING_WITH_END_TIME, 
					start.ToString (culture.DateTimeFormat.ShortDatePattern),
					start.ToString (culture.DateTimeFormat.ShortTimePattern),
					end.ToString (culture.DateTimeFormat.ShortTimePattern));
			
			return string.Format (Messages.ACTION_RESOLVER_TOLONGLOCALSTRING_WITH_END_DATE_TIME, 
				start.ToString (culture.DateTimeFormat.ShortDatePattern),
				start.ToString (culture.DateTimeFormat.ShortTimePattern),
				end.ToString (culture.DateTimeFormat.ShortDatePattern),
				end.ToString (culture.DateTimeFormat.ShortTimePattern));
		}

		#endregion

	} // class
} // ns
