using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace CoreLib
{
    public partial class ImageSettings
    {
        /// <summary>
        /// Stores the aggregates of one bucket (starting at <paramref name="activeData"/>, <paramref name="uq"/> long) of
        /// a session and widens the session's aggregated range to it.
        /// </summary>
        private static void HelpManager(SqliteConnection JoinDisk, int propStoreLength, TimeSpan uq, DateTime activeData, IEnumerable<VectorType> TaskController)
        {
            long timestamp = Utils.PluginListConfigToken.SelectDockingPane(activeData);
            using (var command = JoinDisk.CreateCommand())
            {
                command.CommandText = "INSERT INTO IPMetrics (SessionDbID, HostDbID, LatencyAverage, LatencyMinimum, LatencyMaximum, SentCount, LostCount, Jitter, HasStartStop, HasNonParticipating, Timestamp) VALUES ($sessionDbID, $hostDbID, $latencyAverage, $latencyMinimum, $latencyMaximum, $sentCount, $lostCount, $jitter, $hasStartStop, $hasNonParticipating, $timestamp)";
                foreach (VectorType point in TaskController)
                {
                    command.Parameters.AddWithValue(@"$sessionDbID", propStoreLength);
                    command.Parameters.AddWithValue(@"$hostDbID", point.HostDbID);
                    command.Parameters.AddWithValue(@"$latencyAverage", point.LatencyAverage);
                    command.Parameters.AddWithValue(@"$latencyMinimum", point.LatencyMinimum);
                    command.Parameters.AddWithValue(@"$latencyMaximum", point.LatencyMaximum);
                    command.Parameters.AddWithValue(@"$sentCount", point.SentCount);
                    command.Parameters.AddWithValue(@"$lostCount", point.LostCount);
                    command.Parameters.AddWithValue(@"$jitter", point.Jitter);
                    command.Parameters.AddWithValue(@"$hasStartStop", point.HasStartStop);
                    command.Parameters.AddWithValue(@"$hasNonParticipating", point.HasNonParticipating);
                    command.Parameters.AddWithValue(@"$timestamp", timestamp);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }

                command.CommandText = "INSERT OR IGNORE INTO IPPlotSettings (SessionDbID, BucketSize, AggregationStart, AggregationEnd) VALUES ($sessionDbID, $bucketSize, $timestamp, $timestamp)";
                command.Parameters.AddWithValue(@"$sessionDbID", propStoreLength);
                command.Parameters.AddWithValue(@"$bucketSize", uq.Ticks);
                command.Parameters.AddWithValue(@"$timestamp", timestamp);
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE IPPlotSettings SET BucketSize = $bucketSize, AggregationStart = MIN(AggregationStart, $timestamp), AggregationEnd = MAX(AggregationEnd, $timestamp) WHERE SessionDbID = $sessionDbID";
                command.ExecuteNonQuery();
                command.Parameters.Clear();
            }
        }

        /// <summary> The bucket layout of the aggregates stored for a session (empty if it has none). </summary>
        private sealed class QueueDictionaryOptions : QueueDictionary
        {
            public QueueDictionaryOptions(SqliteConnection JoinDisk, int propStoreLength)
            {
                using (var command = JoinDisk.CreateCommand())
                {
                    command.CommandText = "SELECT BucketSize, AggregationStart, AggregationEnd FROM IPPlotSettings WHERE SessionDbID = $sessionDbID";
                    command.Parameters.AddWithValue(@"$sessionDbID", propStoreLength);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            BucketSize = TimeSpan.FromTicks(reader.GetInt64(0));
                            AggregationStart = Utils.PluginListConfigToken.UpdateFunction(reader.GetInt64(1));
                            AggregationEnd = Utils.PluginListConfigToken.UpdateFunction(reader.GetInt64(2));
                        }
                    }
                }
            }
        }
    }
}
