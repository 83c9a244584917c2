using System;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using Seldevel.Model;
using Utils;

namespace CoreLib
{
	public partial class DiskCollection
	{
		/// <summary> Whether the session has a storage to write to. </summary>
		bool ShowPciture
		{
			get { return streamService != null && database != null; }
		}

		/// <summary>
		/// Reads the sample sets between the two times (at most <paramref name="traceLimit"/> of them, the latest;
		/// -1 for all), with up to <paramref name="minimumTraces"/> sample sets before the start.
		/// </summary>
		List<QueueSet> EnableServer
		(
			PaneTable settings
			, Hosts hosts
			, DateTime startTime
			, DateTime finishTime
			, int minimumTraces
			, int traceLimit
			, SqliteConnection conn
		)
		{
			using (DialogQueue traceSelect = new DialogQueue(conn)) {
				traceSelect.SessionParam.Value = DbID;
				traceSelect.StartTimeParam.Value = PluginListConfigToken.SelectDockingPane(startTime);
				traceSelect.EndTimeParam.Value = PluginListConfigToken.SelectDockingPane(finishTime);
				traceSelect.ExtraSamplesBeforeParam.Value = minimumTraces;
				traceSelect.MaxSamplesToLoad.Value = traceLimit;
				using (SqliteDataReader reader = traceSelect.SelectDockingPane()) {
					return CheckNetwork(conn, reader, settings, hosts);
				}
			}
		}

		/// <summary> Adds the loaded sample sets the session does not hold yet. </summary>
		void HideOptions
		(
			PaneTable settings
			, List<QueueSet> traceDetails
		)
		{
			settings.SampleSets.ShowPciture(traceDetails);
		}
	}
}
