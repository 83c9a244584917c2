namespace MetaUI 
{
    /// <summary>
    /// Specifies how a date/time or timespan setting should be displayed in the UI.
    /// </summary>
	public enum DisplayFormat
	{
		/// <summary>
		/// The setting display format has not been specified.
		/// </summary>
		NotSpecified,
		/// <summary>
		/// The system should use the number of milliseconds since "the epoch."  This is useful for storing
		/// start and end times for a Gantt chart in DHTMLX.
		/// </summary>
		Milliseconds,
		/// <summary>
		/// The system should separate date from time so that the "time" can be set to the minute independent of the "date."
		/// </summary>
		DisplayTime,
	}
}
