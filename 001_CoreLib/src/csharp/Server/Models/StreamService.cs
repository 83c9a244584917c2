using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Microsoft.Data.Sqlite;

using Seldevel.Controller;
using Seldevel.Persistence;

namespace CoreLib
{
    /// <summary>
    /// The SQLite session storage (the <see cref="DriveEventArgs"/> that <see cref="DiskCollection"/> works for).
    /// One database file in the data folder, created from Schema.sql when it is opened; one shared connection,
    /// so that the nested writes of <see cref="DiskCollection"/> run under the same lock and transaction.
    /// </summary>
    public class StreamService : DriveEventArgs
    {
        const string FileName = "Seldevel.db";

        readonly SqliteConnection connection;
        readonly PackageTable database;
        MenuItemService alertConfigStorage;
        GroupInvoker squadStorage;
        PcitureFactory aggregateSampleRequests;

        /// <summary> Opens (or creates) the session database in the folder. </summary>
        public StreamService(string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, FileName) }.ToString());
            connection.Open();
            using (SqliteCommand cmd = connection.CreateCommand()) {
                cmd.CommandText = "PRAGMA journal_mode=WAL";
                cmd.ExecuteNonQuery();
                cmd.CommandText = ReadSchema();
                cmd.ExecuteNonQuery();
            }
            database = new PackageTable(() => connection);
        }

        static string ReadSchema()
        {
            var assembly = typeof(StreamService).Assembly;
            string name = assembly.GetManifestResourceNames().First(n => n.EndsWith("Schema.sql", StringComparison.Ordinal));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name))) {
                return reader.ReadToEnd();
            }
        }

        public event Action<Exception> JoinDisk;
        public event PcitureStack RemoveAspect;
        public event PcitureStack Allocate;
        public event ClientAttribute OrderStub;

        public MenuItemService AlertConfigStorage => alertConfigStorage ?? (alertConfigStorage = new VectorEventArgs(database, OnError));
        public GroupInvoker SquadStorage => squadStorage ?? (squadStorage = new PathResolver(database, OnError));
        public PcitureFactory AggregateSampleRequests => aggregateSampleRequests ?? (aggregateSampleRequests = new ImageSettings(database, OnError));

        void OnError(Exception e)
        {
            JoinDisk?.Invoke(e);
        }

        /// <summary> A new session, stored once it has its target host (<see cref="DiskCollection.OpenStub"/>). </summary>
        public AspectProvider UpdateOptions(string sessionID, string target, string magnetoID = "", string sentinelID = "", long hubSessionID = 0L, long hubSentinelID = 0L, CollectorMode mode = CollectorMode.Local)
        {
            return new DiskCollection(this, database, 0, OnError) {
                SessionID = sessionID,
                OriginalTarget = target,
                MagnetoID = magnetoID,
                SentinelID = sentinelID,
                HubSessionID = hubSessionID,
                HubSentinelID = hubSentinelID,
                CollectorMode = mode
            };
        }

        /// <summary> The stored session with that ID, locked for this process; null if there is none. </summary>
        public AspectProvider ClearMenuItem(string sessionID, bool newlyPersisted)
        {
            var session = new DiskCollection(this, database, 0, OnError);
            if (!session.CleanAssistant(sessionID)) {
                session.UpdateFunction();
                return null;
            }
            return session;
        }

        /// <summary> Runs a write of a session in one transaction; reports a session stored by it. </summary>
        public void SelectDockingPane(MenuItemManager persist, DiskCollection session, bool newlyPersisted)
        {
            try {
                database.Allocate(conn =>
                {
                    using (SqliteTransaction tran = conn.BeginTransaction()) {
                        persist(conn);
                        tran.Commit();
                    }
                });
            }
            catch (Exception ex) {
                OnError(ex);
                return;
            }
            if (newlyPersisted) {
                RemoveAspect?.Invoke(session.SessionID);
            }
        }

        /// <summary> Writes the log into the database file after a large write. </summary>
        public void HideOptions()
        {
            database.Allocate(conn =>
            {
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = "PRAGMA wal_checkpoint(PASSIVE)";
                    cmd.ExecuteNonQuery();
                }
            });
        }

        /// <summary> Whether the storage is open. </summary>
        public bool OpenStub()
        {
            return connection.State == System.Data.ConnectionState.Open;
        }

        const string SnapshotQuery =
            "SELECT s.ID, s.SessionID, s.TargetDescription, s.PersistenceMode, s.AdHocLoadCycles, s.DynamicDnsMode, s.MagnetoID, s.SentinelID, s.HubSentinelID, s.HubSessionID, s.CollectorMode, h.IP, " +
            "(SELECT MIN(DateTime) FROM SampleSets WHERE Session = s.ID), (SELECT MAX(DateTime) FROM SampleSets WHERE Session = s.ID), (SELECT COUNT(*) FROM SampleSets WHERE Session = s.ID) " +
            "FROM Sessions s LEFT JOIN Hosts h ON h.ID = s.TargetHost WHERE s.SessionID IS NOT NULL";

        ConnectionOptions[] ReadSnapshots(string condition, string name, object value)
        {
            return database.JoinDisk(conn =>
            {
                var sessions = new List<ConnectionOptions>();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = SnapshotQuery + condition + " ORDER BY s.ID";
                    if (name != null) {
                        cmd.Parameters.AddWithValue(name, value);
                    }
                    using (SqliteDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            IPAddress targetIP = null;
                            if (!reader.IsDBNull(11)) {
                                IPAddress.TryParse(reader.GetString(11), out targetIP);
                            }
                            string target = reader.IsDBNull(2) ? "" : reader.GetString(2);
                            int sampleCount = reader.GetInt32(14);
                            var session = new ConnectionOptions(
                                reader.GetInt64(0),
                                reader.GetString(1),
                                reader.IsDBNull(12) ? DateTime.MinValue : Utils.PluginListConfigToken.UpdateFunction(reader.GetInt64(12)),
                                reader.IsDBNull(13) ? DateTime.MinValue : Utils.PluginListConfigToken.UpdateFunction(reader.GetInt64(13)),
                                target,
                                target,
                                targetIP,
                                (SessionPersistenceMode)(reader.IsDBNull(3) ? 0 : reader.GetInt32(3)),
                                reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                                sampleCount,
                                (DynamicDnsMode)(reader.IsDBNull(5) ? 0 : reader.GetInt32(5)),
                                reader.IsDBNull(6) ? "" : reader.GetString(6),
                                reader.IsDBNull(7) ? "" : reader.GetString(7),
                                reader.IsDBNull(8) ? 0 : reader.GetInt64(8),
                                reader.IsDBNull(9) ? 0 : reader.GetInt64(9),
                                (CollectorMode)(reader.IsDBNull(10) ? 0 : reader.GetInt32(10)));
                            session.HasSamples = sampleCount > 0;
                            sessions.Add(session);
                        }
                    }
                }
                return sessions.ToArray();
            });
        }

        /// <summary> All stored sessions. </summary>
        public ISessionSnapshot[] LoadSolution()
        {
            return ReadSnapshots("", null, null);
        }

        /// <summary> The stored sessions of a Magneto client. </summary>
        public ISessionSnapshot[] ReplaceControl(string sessionID)
        {
            return ReadSnapshots(" AND s.MagnetoID = @MagnetoID", "@MagnetoID", sessionID);
        }

        /// <summary> One stored session; null if there is none. </summary>
        public ConnectionOptions UpdateFunction(string sessionID)
        {
            return ReadSnapshots(" AND s.SessionID = @SessionID", "@SessionID", sessionID).FirstOrDefault();
        }

        /// <summary> The number of sample sets stored for a session. </summary>
        public long GenerateAction(string sessionID)
        {
            return database.JoinDisk(conn =>
            {
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = "SELECT COUNT(*) FROM SampleSets WHERE Session IN (SELECT ID FROM Sessions WHERE SessionID = @SessionID)";
                    cmd.Parameters.AddWithValue("@SessionID", sessionID);
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            });
        }

        /// <summary> What of a session has been sent to the hub. </summary>
        public ISessionSyncState[] OpenStore(string value)
        {
            return database.JoinDisk(conn =>
            {
                var states = new List<ISessionSyncState>();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = "SELECT HubSessionID, HubSentinelID, LastHubSampleSetID FROM Sessions WHERE SessionID = @SessionID";
                    cmd.Parameters.AddWithValue("@SessionID", value);
                    using (SqliteDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            states.Add(new GroupContext {
                                SessionUniqueID = value,
                                HubSessionID = reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
                                HubSentinelID = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                                LastSampleSetID = reader.IsDBNull(2) ? 0 : reader.GetInt64(2)
                            });
                        }
                    }
                }
                return states.ToArray();
            });
        }

        /// <summary>
        /// Counts one more load cycle for every ad-hoc session and deletes those that have reached the threshold
        /// (their collectors are closed first).
        /// </summary>
        public void DeleteCommand(int count)
        {
            List<KeyValuePair<int, string>> expired = database.Allocate(conn =>
            {
                var sessions = new List<KeyValuePair<int, string>>();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = "UPDATE Sessions SET AdHocLoadCycles = IFNULL(AdHocLoadCycles, 0) + 1 WHERE PersistenceMode = @PersistenceMode";
                    cmd.Parameters.AddWithValue("@PersistenceMode", (int)SessionPersistenceMode.AdHoc);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "SELECT ID, SessionID FROM Sessions WHERE PersistenceMode = @PersistenceMode AND AdHocLoadCycles >= @Threshold";
                    cmd.Parameters.AddWithValue("@Threshold", count);
                    using (SqliteDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            sessions.Add(new KeyValuePair<int, string>(reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
                        }
                    }
                }
                return sessions;
            });
            if (expired.Count == 0) {
                return;
            }
            OrderStub?.Invoke(expired.Where(s => s.Value != null).Select(s => s.Value).ToList());
            foreach (var session in expired) {
                CleanAssistant(session.Key);
            }
        }

        /// <summary> Deletes a stored session; returns its ID, or null if there is none. </summary>
        public string SaveSolution(string sessionID)
        {
            int dbID = database.JoinDisk(conn =>
            {
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = "SELECT ID FROM Sessions WHERE SessionID = @SessionID";
                    cmd.Parameters.AddWithValue("@SessionID", sessionID);
                    object result = cmd.ExecuteScalar();
                    return result == null ? 0 : Convert.ToInt32(result);
                }
            });
            if (dbID == 0) {
                return null;
            }
            CleanAssistant(dbID);
            return sessionID;
        }

        /// <summary> Deletes everything stored for the session with that database ID. </summary>
        public void CleanAssistant(int dbID)
        {
            string sessionID = database.Allocate(conn =>
            {
                using (SqliteTransaction tran = conn.BeginTransaction())
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.Parameters.AddWithValue("@DbID", dbID);
                    cmd.CommandText = "SELECT SessionID FROM Sessions WHERE ID = @DbID";
                    string id = cmd.ExecuteScalar() as string;
                    foreach (string sql in new[] {
                        "DELETE FROM RouteHosts WHERE Route IN (SELECT ID FROM Routes WHERE Session = @DbID)",
                        "DELETE FROM Routes WHERE Session = @DbID",
                        "DELETE FROM SampleSets WHERE Session = @DbID",
                        "DELETE FROM Hosts WHERE Session = @DbID",
                        "DELETE FROM Comments WHERE SessionID = @DbID",
                        "DELETE FROM IPMetrics WHERE SessionDbID = @DbID",
                        "DELETE FROM TTLMetrics WHERE SessionDbID = @DbID",
                        "DELETE FROM IPPlotSettings WHERE SessionDbID = @DbID",
                        "DELETE FROM Sessions WHERE ID = @DbID" }) {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                    return id;
                }
            });
            if (sessionID != null) {
                Allocate?.Invoke(sessionID);
            }
        }

        /// <summary> The result of SQLite's integrity check ("ok" when the database is sound). </summary>
        public string[] ViewBookmark()
        {
            return database.JoinDisk(conn =>
            {
                var lines = new List<string>();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = "PRAGMA integrity_check";
                    using (SqliteDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            lines.Add(reader.GetString(0));
                        }
                    }
                }
                return lines.ToArray();
            });
        }

        public void Dispose()
        {
            database.Allocate(conn => conn.Dispose()); // after the reads and writes under way
        }
    }
}
