/*
 * Stores, reads and deletes per-session latency plot data in SQLite through connections handed out
 * by the database token, and caches each session's settings object in memory. Every delete or
 * write for a session first drops that cached object and raises a private invalidation event.
 * XmlFileToken streams made by SelectDockingPane listen to that event and clear their per-host
 * point caches. Those streams answer point queries from the cache and read again through
 * RemoveAspect when a range check on the cached start or end passes. The threshold helpers act on
 * the host's latest session, comparing LatencyAverage with a threshold in milliseconds.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Event data naming the invalidated session; each stream compares it with its own session id.
    /// </summary>
    public class SolutionInfo : EventArgs
    {
        public int SessionDbID { get; set; }
    }

    public partial class ImageSettings : AspectHelper, PcitureFactory
    {
        /// <summary>
        /// Settings objects keyed by session id, filled by Allocate and emptied one session at a
        /// time by InvalidateSession.
        /// </summary>
        private readonly ConcurrentDictionary<int, QueueDictionary> sessionSettings = new ConcurrentDictionary<int, QueueDictionary>();

        private const int DefaultLimit = 100;
        private readonly DirectoryToken<SqliteConnection> database;

        private readonly Action<Exception> errorHandler;

        /// <summary>
        /// Private, so handlers are only attached through SelectDockingPane.
        /// </summary>
        private event EventHandler<SolutionInfo> SessionInvalidated;

        public ImageSettings(DirectoryToken<SqliteConnection> database, Action<Exception> errorHandler)
        {
            this.database = database;
            this.errorHandler = errorHandler;
        }

        private void InvalidateSession(int sessionDbId)
        {
            // The entry is removed before handlers run, so a later Allocate for this session
            // builds a fresh object rather than returning the old one.
            sessionSettings.TryRemove(sessionDbId, out _);

            // Copying the event to a local keeps the null check and the call on the same delegate,
            // even if handlers change in between.
            var handler = SessionInvalidated;
            if (handler == null)
                return;
            handler(this, new SolutionInfo { SessionDbID = sessionDbId });
        }

        /// <summary>
        /// Clears every row of one session from the three tables. All three deletes share one
        /// transaction, so a failure rolls back all of them and the exception is rethrown to the
        /// caller.
        /// </summary>
        public void JoinDisk(int sessionDbId)
        {
            InvalidateSession(sessionDbId);

            database.Allocate(connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var command = connection.CreateCommand())
                        {
                            // One parameter serves all three statements because only CommandText
                            // changes between executions.
                            command.Parameters.AddWithValue(@"$sessionDbID", sessionDbId);
                            command.CommandText = "DELETE FROM IPMetrics WHERE SessionDbID = $sessionDbID";
                            command.ExecuteNonQuery();
                            command.CommandText = "DELETE FROM TTLMetrics WHERE SessionDbID = $sessionDbID";
                            command.ExecuteNonQuery();
                            command.CommandText = "DELETE FROM IPPlotSettings WHERE SessionDbID = $sessionDbID";
                            command.ExecuteNonQuery();
                            if (transaction != null)
                            {
                                transaction.Commit();
                            }
                        }
                    }
                    catch
                    {
                        if (transaction != null)
                        {
                            transaction.Rollback();
                        }
                        throw;
                    }
                }

            });

        }

        /// <summary>
        /// Expects this column order: 0–2 latency floats, 3–4 counts narrowed to int, 5 host id, 6
        /// jitter, 7–8 flags, and 9 an Int64 converted for the point's constructor. An empty result
        /// gives an empty list.
        /// </summary>
        private List<VectorType> ReadDataPoints(SqliteDataReader reader)
        {

            var dataPoints = new List<VectorType>();
            while (reader.Read())
            {
                var point = new Icon(Utils.PluginListConfigToken.UpdateFunction(reader.GetInt64(9)))
                {
                    LatencyAverage = reader.GetFloat(0),
                    LatencyMinimum = reader.GetFloat(1),
                    LatencyMaximum = reader.GetFloat(2),
                    SentCount = (int)reader.GetInt64(3),
                    LostCount = (int)reader.GetInt64(4),
                    HostDbID = (int)reader.GetInt64(5),
                    Jitter = reader.GetFloat(6),
                    HasStartStop = reader.GetBoolean(7),
                    HasNonParticipating = reader.GetBoolean(8)
                };
                dataPoints.Add(point);
            }
            return dataPoints;
        }

        public List<VectorType> RemoveAspect(int sessionDbId, int hostDbId, DateTime start, DateTime end)
        {
            return database.JoinDisk((connection) =>
            {
                using (var query = new TemplateEventArgs(connection))
                {
                    // Both dates are converted with the same helper before binding, so the query
                    // compares values in the stored form.
                    query.StartDateParam.Value = Utils.PluginListConfigToken.SelectDockingPane(start);
                    query.EndDataParam.Value = Utils.PluginListConfigToken.SelectDockingPane(end);
                    query.SessionDbIDParam.Value = sessionDbId;
                    query.HostDbIDParam.Value = hostDbId;
                    var reader = query.SelectDockingPane();
                    return ReadDataPoints(reader);
                }
            });

        }

        public QueueDictionary Allocate(int sessionDbId)
        {
            // C# evaluates this argument before GetOrAdd runs, so the connection callback executes
            // on every call. When a cached entry already exists, that entry is returned and the
            // new object is dropped.
            return sessionSettings.GetOrAdd(sessionDbId, database.JoinDisk<QueueDictionary>((connection) =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        return new QueueDictionaryOptions(JoinDisk: connection, propStoreLength: sessionDbId);
                    }
                    catch
                    {
                        if (transaction != null)
                        {
                            transaction.Rollback();
                        }
                        throw;
                    }
                }
            }));
        }

        /// <summary>
        /// Takes the smallest session id at or above the host's latest session in which a row has
        /// LatencyAverage at or over the threshold. For example, a 1.5 s threshold becomes 1500.
        /// </summary>
        public int? LoadSolution(SqliteConnection connection, int hostDbId, TimeSpan threshold)
        {
            var time = (int)threshold.TotalMilliseconds;
            using (var command = connection.CreateCommand())
            {
                // Only the inner subquery filters by host; the outer MIN looks at rows of any
                // host.
                command.CommandText = "SELECT MIN(SessionDbID) from IPMetrics WHERE SessionDbID > 0 and SessionDbID >= (SELECT MAX(SessionDbID) from IPMetrics WHERE SessionDbID > 0 and HostDbID = $hostDbID) and LatencyAverage >= $time";
                command.Parameters.AddWithValue(@"$hostDbID", hostDbId);
                command.Parameters.AddWithValue(@"$time", time);
                object value = command.ExecuteScalar();
                command.Parameters.Clear();
                int? sessionDbId;
                // MIN over no matching rows returns NULL, which arrives as DBNull, so a null
                // result means no session qualified.
                if (value == null || value is DBNull)
                {
                    sessionDbId = null;
                }
                else
                {
                    sessionDbId = Convert.ToInt32(value);
                }
                return sessionDbId;
            }
        }

        /// <summary>
        /// Runs on a command owned by the caller, removing rows of the host's latest session whose
        /// LatencyAverage is below the threshold in milliseconds.
        /// </summary>
        public int GenerateAction(SqliteCommand command, int hostDbId, TimeSpan threshold)
        {
            var time = (int)threshold.TotalMilliseconds;
            command.CommandText = "DELETE FROM IPMetrics WHERE SessionDbID = (SELECT MAX(SessionDbID) from IPMetrics WHERE SessionDbID > 0 and HostDbID = $hostDbID) and LatencyAverage < $time";
            command.Parameters.AddWithValue(@"$hostDbID", hostDbId);
            command.Parameters.AddWithValue(@"$time", time);
            command.ExecuteNonQuery();
            // Parameters are cleared so the caller can reuse the same command with other bindings.
            command.Parameters.Clear();
            return ComponentManager.JoinDisk(command.Connection);
        }

        /// <summary>
        /// Invalidates the session first, then writes the points through HelpManager in one
        /// transaction, rolling back and rethrowing on failure.
        /// </summary>
        public void OrderStub(int sessionDbId, DateTime time, TimeSpan interval, IEnumerable<VectorType> dataPoints, IEnumerable<int> ids)
        {
            InvalidateSession(sessionDbId);

            database.Allocate(connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        HelpManager(JoinDisk: connection, propStoreLength: sessionDbId, uq: interval, activeData: time, TaskController: dataPoints);
                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null)
                        {
                            transaction.Rollback();
                        }
                        throw;
                    }
                }
            });

        }

        /// <summary>
        /// Each returned stream is tied to this instance through the handler, which clears the
        /// stream's cache only when the invalidated session id matches its own.
        /// </summary>
        public ServerStream SelectDockingPane(int sessionDbId)
        {
            var stream = new XmlFileToken(sessionDbId, this);
            EventHandler<SolutionInfo> handler = (sender, e) =>
            {
                if (stream.JoinDisk == e.SessionDbID)
                    stream.RemoveAspect();
            };
            SessionInvalidated += handler;

            return stream;
        }
    }

    public class XmlFileToken : ServerStream
    {
        private readonly DockingPane<int, CacheEntry> cache;
        private readonly AspectHelper source;
        /// <summary>
        /// Span in minutes passed to the point cache when it is created.
        /// </summary>
        private const int CacheMinutes = 6;

        public XmlFileToken(int sessionDbId, AspectHelper source)
        {
            this.sessionDbId = sessionDbId;
            cache = new DockingPane<int, CacheEntry>(TimeSpan.FromMinutes(CacheMinutes));
            // The new cache is handed to IconCollection.RemoveAspect.Allocate before this
            // constructor returns.
            IconCollection.RemoveAspect.Allocate(cache);

            this.source = source;
        }

        private readonly int sessionDbId;
        public int JoinDisk => sessionDbId;

        /// <summary>
        /// Called by the invalidation handler that SelectDockingPane attaches.
        /// </summary>
        public void RemoveAspect() => cache.Allocate();

        /// <summary>
        /// Holds one host's points together with the start and end they were read for, so later
        /// requests can be compared against that range.
        /// </summary>
        private class CacheEntry
        {
            private List<VectorType> dataPoints;
            private DateTime start;
            private DateTime end;

            public CacheEntry()
            {
            }
            public List<VectorType> DataPoints { get => dataPoints; set => dataPoints = value; }
            public DateTime Start { get => start; set => start = value; }
            public DateTime End { get => end; set => end = value; }
        }


        /// <summary>
        /// The cache is keyed by host id alone, so the stored Start and End decide whether a cached
        /// entry still fits a new range. When either check passes, the points are read again and
        /// the entry is replaced. Otherwise the cached entry is reused.
        /// </summary>
        public List<VectorType> Allocate(int hostDbId, DateTime start, DateTime end)
        {
            var entry = cache.RemoveAspect(hostDbId, key => new CacheEntry
            {
                DataPoints = source.RemoveAspect(sessionDbId, hostDbId, start, end),
                Start = start,
                End = end,

            }, (key, cached) => (ImageFactory.JoinDisk(cached.Start, start) || MethodProvider.JoinDisk(cached.End, end)) ? new CacheEntry
            {
                DataPoints = source.RemoveAspect(sessionDbId, hostDbId, start, end),
                Start = start,
                End = end,
            } : cached);

            // The list is presized to the cached count, which is the most it can hold after
            // filtering.
            var result = new List<VectorType>(entry.DataPoints.Count);
            foreach (var point in entry.DataPoints)
            {
                // A point is kept only when both timestamp checks pass, against the requested
                // start and against the requested end, so a reused entry is trimmed to the window
                // asked for.
                if (!ActionSet.JoinDisk(point.Timestamp, start) ||
                    !Domain.JoinDisk(point.Timestamp, end))
                    continue;
                result.Add(point);
            }

            return result;
        }


    }
}
