using Remoting;
using System;
using System.Net;
using Seldevel.Controller;
using Seldevel.Persistence;

namespace CoreLib
{
	/// <summary>
	/// Built in binary MessagePack form. The empty constructor lets an instance be created blank
	/// and filled through the setters.
	/// </summary>
	[ConstructClass(ConstructType.BinaryMessagePack)]
	public class ConnectionOptions : ISessionSnapshot
	{
		public ConnectionOptions()
		{ }

		/// <summary>
		/// Optional state falls back to Unknown. DeploymentLoader treats Unknown the same as Pause.
		/// </summary>
		public ConnectionOptions(
			long dbID,
			string sessionID,
			DateTime startTime,
			DateTime endTime,
			string originalTarget,
			string targetDescription,
			IPAddress targetIP,
			SessionPersistenceMode persistenceMode,
			int adHocLoadCycles,
			int sampleCount,
			DynamicDnsMode dynamicDnsMode,
			string magnetoID,
			string sentinelID,
			long hubSentinelID,
			long hubSessionID,
			CollectorMode collectorMode,
			SessionState state = SessionState.Unknown
		)
		{
			DbID = dbID;
			SessionID = sessionID;
			StartTime = startTime;
			EndTime = endTime;
			TargetDescription = targetDescription;
			OriginalTarget = originalTarget;
			TargetIP = targetIP;
			PersistenceMode = persistenceMode;
			AdHocLoadCycles = adHocLoadCycles;
			SampleCount = sampleCount;
			DynamicDnsMode = dynamicDnsMode;
			SentinelID = sentinelID;
			HubSentinelID = hubSentinelID;
			HubSessionID = hubSessionID;
			MagnetoID = magnetoID;
			CollectorMode = collectorMode;
			HubSessionID = hubSessionID;
			State = state;
		}

		public long DbID { get; set; }
		public string SessionID { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public IPAddress TargetIP { get; set; }
		public SessionPersistenceMode PersistenceMode { get; set; }
		public DynamicDnsMode DynamicDnsMode { get; set; }
		public string SentinelID { get; set; }
		public string MagnetoID { get; set; }
		public long HubSessionID { get; set; }
		public long HubSentinelID { get; set; }
		public CollectorMode CollectorMode { get; set; }
		public int AdHocLoadCycles { get; set; }
		public long SampleCount { get; set; }
		public bool HasSamples { get; set; }

		public string TargetDescription { get; set; }
		public string OriginalTarget { get; set; }

		/// <summary>
		/// Alias and DisplayName are parsed again from TargetDescription on every read. Nothing is
		/// cached, so changing TargetDescription changes both at once.
		/// </summary>
		public string Alias => StubOptions.UpdateFunction(TargetDescription).Alias;
		public string DisplayName => StubOptions.UpdateFunction(TargetDescription).RemoveAspect;
		public SessionState State { get; set; }

		/// <summary>
		/// The tests use the stored StartTime and EndTime, but the text uses local time in the
		/// current UI culture's short date and time patterns.
		/// </summary>
		public string DisplayDate
		{
			get
			{
				var ci = System.Globalization.CultureInfo.CurrentUICulture;
				var start = StartTime.ToLocalTime();
				var end = EndTime.ToLocalTime();

				// Within one minute, only a single date and time is shown. A range on one day
				// shows the date once, then start-end times. Anything longer shows both dates.
				if(StartTime.IsSameMinuteAs(EndTime))
					return string.Format("{0} {1}",
						start.ToString(ci.DateTimeFormat.ShortDatePattern),
						start.ToString(ci.DateTimeFormat.ShortTimePattern));
				else if(StartTime.Date.IsSameMinuteAs(EndTime.Date))
					return string.Format("{0} {1}-{2}",
						start.ToString(ci.DateTimeFormat.ShortDatePattern),
						start.ToString(ci.DateTimeFormat.ShortTimePattern),
						end.ToString(ci.DateTimeFormat.ShortTimePattern));
				else
					return string.Format("{0} {1} - {2} {3}",
						start.ToString(ci.DateTimeFormat.ShortDatePattern),
						start.ToString(ci.DateTimeFormat.ShortTimePattern),
						end.ToString(ci.DateTimeFormat.ShortDatePattern),
						end.ToString(ci.DateTimeFormat.ShortTimePattern));
			}
		}
	}
}
