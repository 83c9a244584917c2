/*
 * Stores and loads squads, their sessions and their summaries (with summary entries) in SQLite
 * tables, mapping each row to the objects the rest of the program uses. Every public method hands
 * a lambda to the shared db token. The lambda gets a connection, runs parameterized SQL on it, and
 * either fills a captured list or returns a value through JoinDisk. When a read loop hits a row
 * that fails to convert, it reports the exception to onError and goes on with the next row.
 * Objects with DbID 0 are inserted and then given their new id, and any other DbID is updated in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Utils;
using Seldevel.Persistence;

namespace CoreLib
{
    class PathResolver : GroupInvoker
    {
        /// <summary>
        /// Connection provider used by every method; each operation runs inside a lambda passed to
        /// its Allocate or JoinDisk.
        /// </summary>
        DirectoryToken<SqliteConnection> db;
        /// <summary>
        /// Callback for exceptions from single rows in the read loops, so one bad row does not
        /// abort the whole load.
        /// </summary>
        Action<Exception> onError;
        public PathResolver(DirectoryToken<SqliteConnection> db, Action<Exception> onError)
        {
            this.db = db;
            this.onError = onError;
        }
        /// <summary>
        /// Loads every squad row and returns them sorted with the newest CreatedTimestamp first.
        /// </summary>
        public ISquad[] JoinDisk()
        {
            List<ISquad> toSort;
            // JoinDisk returns whatever the lambda returns, so the list built inside becomes
            // toSort.
            toSort = db.JoinDisk<List<ISquad>>(con =>
                {
                    List<ISquad> squadList = new List<ISquad>();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "select * from squad";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The try wraps one row at a time: a missing column, a null value
                                // or an unparsable guid skips only that squad, and the error goes
                                // to onError.
                                try
                                {
                                    Squad squad = new Squad();
                                    squad.DbID = reader.GetInt32(reader.GetOrdinal("id"));
                                    squad.Guid = Guid.Parse(reader.GetString(reader.GetOrdinal("guid")));
                                    squad.Description = reader.GetString(reader.GetOrdinal("description"));
                                    // createdTimestamp is stored as a 64-bit integer and converted
                                    // back by PluginListConfigToken.UpdateFunction, the inverse of
                                    // the SelectDockingPane call used when saving.
                                    squad.CreatedTimestamp = PluginListConfigToken.UpdateFunction(reader.GetInt64(reader.GetOrdinal("createdTimestamp")));
                                    squadList.Add(squad);
                                }
                                catch (Exception ex)
                                {
                                    onError(ex);
                                }
                            }
                        }
                    }
                    return squadList;
                });

            // Descending order: if x was created at 10:00:00 and y at 10:00:05, y minus x is 5
            // seconds, a positive result, so x sorts after y. The cast truncates, so two squads
            // created less than a second apart compare as equal and can end up in either order.
            toSort.Sort((x, y) => (int)(y.CreatedTimestamp - x.CreatedTimestamp).TotalSeconds);
            return toSort.ToArray();
        }
        /// <summary>
        /// Deletes a squad and all rows that hang off it, children before parents.
        /// </summary>
        public void RemoveAspect(int dbId)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    // One parameter is bound once and reused by all seven statements, which all
                    // refer to @dbId.
                    cmd.Parameters.AddWithValue("@dbId", dbId);
                    // The entry tables are cleared before their parent tables because they find
                    // their rows through a subquery on the parent; if squadRoute were deleted
                    // first, the subquery would return nothing and the entries would stay behind.
                    cmd.CommandText = "DELETE FROM squadRouteEntry WHERE squadRouteDbID IN (SELECT id FROM squadRoute WHERE squadDBID = @dbId)";
                    int a=cmd.ExecuteNonQuery();
                    cmd.CommandText = "delete FROM squadRoute where squadDBID = @dbId";
                    a = cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM squadSessionEntry WHERE squadSessionDbID IN (SELECT id FROM squadSession WHERE squadDBID = @dbId)";
                    a = cmd.ExecuteNonQuery();
                    cmd.CommandText = "delete FROM squadSession where squadDBID = @dbId";
                    a = cmd.ExecuteNonQuery();
                    cmd.CommandText = "delete FROM squadSummaryEntry where squadDBID = @dbId";
                    a = cmd.ExecuteNonQuery();
                    cmd.CommandText = "delete FROM squadSummary where squadDBID = @dbId";
                    a = cmd.ExecuteNonQuery();
                    // The squad row itself goes last, after every table that refers to it by
                    // squadDBID.
                    cmd.CommandText = "delete FROM squad where id = @dbId";
                    a = cmd.ExecuteNonQuery();
                }
            });
        }
        /// <summary>
        /// Saves a squad. It inserts when DbID is 0 and updates the existing row otherwise.
        /// </summary>
        public void Allocate(ISquad squad)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Parameters.AddWithValue("@guid", squad.Guid.ToString());
                    // The timestamp is converted to its stored integer form, mirroring the
                    // conversion used when reading.
                    var pcreatedTimestamp = cmd.Parameters.AddWithValue("@createdTimestamp", PluginListConfigToken.SelectDockingPane(squad.CreatedTimestamp));
                    var pdescription = cmd.Parameters.AddWithValue("@description", squad.Description);
                    
                    // DbID 0 means the squad has never been stored.
                    if (squad.DbID == 0)
                    {
                        cmd.CommandText = "INSERT INTO squad (guid, createdTimestamp, description)VALUES(@guid, @createdTimestamp, @description);";
                        int a=cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // After the insert, the id returned by ComponentManager.JoinDisk for this
                        // connection is written back to the squad, so later calls with the same
                        // object take the update branch.
                        squad.DbID = ComponentManager.JoinDisk(con);
                    }
                    else
                    {
                        // @id is added only in this branch because the insert statement has no id
                        // column.
                        var id = cmd.Parameters.AddWithValue("@id", squad.DbID);
                        cmd.CommandText = "update squad set guid=@guid, createdTimestamp=@createdTimestamp, description=@description where id=@id";

                        // If no row has this id, the update changes nothing and no insert follows.
                        int a = cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }

                }
            });
            
        }
        /// <summary>
        /// Returns all sessions of one squad in table order, without sorting.
        /// </summary>
        public ISquadSession[] OrderStub(int squadDbId)
        {
            List<ISquadSession> list = new List<ISquadSession>();

            // Allocate returns no value here, so the rows are collected into the list captured
            // from the outer method.
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM squadSession where squadDbID=@squadDbID;";
                    var p=cmd.Parameters.AddWithValue("@squadDbID", squadDbId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                SquadSession session = new SquadSession();
                                session.DbID = reader.GetInt32(reader.GetOrdinal("id"));
                                // SquadDbID comes from the argument rather than the row, since the
                                // query has already filtered on it.
                                session.SquadDbID = squadDbId;
                                session.SessionID = reader.GetString(reader.GetOrdinal("sessionId"));
                                session.ConfigID = reader.GetString(reader.GetOrdinal("configId"));
                                session.TraceInterval = reader.GetInt32(reader.GetOrdinal("traceInterval"));
                                session.RunningState = reader.GetInt32(reader.GetOrdinal("runningState"));
                                list.Add(session);
                            }
                            catch (Exception ex)
                            {
                                onError(ex);
                            }
                        }
                    }
                }
            });
            return list.ToArray();
        }
        /// <summary>
        /// Upsert keyed by the pair (squadDbID, sessionId): it updates the matching row and inserts
        /// one only when nothing matched.
        /// </summary>
        public void SelectDockingPane(ISquadSession squadSession)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "Update squadSession set configId=@configId, traceInterval=@traceInterval, runningState=@runningState where squadDbID=@squadDbID and sessionId=@sessionId";
                    var p1 = cmd.Parameters.AddWithValue("@configId", squadSession.ConfigID);
                    var p2 = cmd.Parameters.AddWithValue("@traceInterval", squadSession.TraceInterval); 
                    var p3 = cmd.Parameters.AddWithValue("@sessionId", squadSession.SessionID); 
                    var p4 = cmd.Parameters.AddWithValue("@squadDbID", squadSession.SquadDbID);
                    var p5 = cmd.Parameters.AddWithValue("@runningState", squadSession.RunningState);
                    // A count of 0 means no row exists yet for this squad and session. The same
                    // bound parameters are then reused by the insert. The session's DbID is not
                    // set by this method.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        cmd.CommandText = "INSERT INTO squadSession (squadDbID,sessionId,configID,traceInterval,runningState)VALUES(@squadDbID,@sessionId,@configId,@traceInterval,@runningState);";
                        cmd.ExecuteNonQuery();


                    }
                    cmd.Parameters.Clear();
                }
            });
            
        }
        /// <summary>
        /// Looks up one squad by its guid string and returns null when no row matches.
        /// </summary>
        public ISquad UpdateFunction(string guid)
        {
            return db.JoinDisk<Squad>(con =>
            {
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "select * from squad where guid=@guid;";
                    cmd.Parameters.AddWithValue("@guid", guid);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read; any further rows with the same guid
                        // are ignored.
                        if (!reader.Read())
                        {
                            return null;
                        }
                        else
                        {
                            // The Guid is parsed from the argument, not the column, so a row
                            // matched with a string Guid.Parse rejects throws here. There is no
                            // try around it, so the exception leaves this method instead of going
                            // to onError.
                            return new Squad
                            {
                                Guid = Guid.Parse(guid),
                                DbID = reader.GetInt32(reader.GetOrdinal("id")),
                                Description = reader.GetString(reader.GetOrdinal("description")),
                                CreatedTimestamp= PluginListConfigToken.UpdateFunction(reader.GetInt64(reader.GetOrdinal("createdTimestamp")))
                            };

                        }
                    }
                }
            });

        }
        /// <summary>
        /// Removes one session of a squad along with the summary entries that point to that session
        /// in the same squad.
        /// </summary>
        public void ViewBookmark(string sessionId, int squadDbID)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "delete from squadSession where sessionId=@sessionId and squadDbID=@squadDbID;";
                    var pSessionId = cmd.Parameters.AddWithValue("@sessionId", sessionId);
                    var pSquadDbID = cmd.Parameters.AddWithValue("@squadDbID", squadDbID);
                    int a = cmd.ExecuteNonQuery();
                    // The parameters are cleared and bound again with the same values. The second
                    // statement names the same two parameters, so it would also work with the
                    // first binding.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "delete from squadSummaryEntry where sessionId=@sessionId and squadDBID=@squadDbID;";
                    pSessionId = cmd.Parameters.AddWithValue("@sessionId", sessionId);
                    pSquadDbID = cmd.Parameters.AddWithValue("@squadDbID", squadDbID);
                    a = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
            });
        }
        /// <summary>
        /// Loads a squad's summaries and attaches each summary entry to its summary through
        /// SummaryDbID.
        /// </summary>
        public ISquadSummary[] LoadSolution(int squadDbID)
        {
            List<ISquadSummary> list = new List<ISquadSummary>();
            db.Allocate(con =>
            {
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "select * from squadSummary where squadDbID=@squadDbID";
                    cmd.Parameters.AddWithValue("@squadDbID", squadDbID);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                SquadSummary squadSummary = new SquadSummary();
                                squadSummary.DbID = reader.GetInt32(reader.GetOrdinal("id"));
                                squadSummary.Guid = Guid.Parse(reader.GetString(reader.GetOrdinal("guid")));
                                squadSummary.SquadDbID = reader.GetInt32(reader.GetOrdinal("squadDBId"));
                                squadSummary.Description = reader.GetString(reader.GetOrdinal("description"));
                                // Any value other than 1, such as 0 or 2, reads as false. This
                                // matches the 1 or 0 that OpenStub writes.
                                squadSummary.IsAllTargets = reader.GetInt32(reader.GetOrdinal("isAllTargets")) == 1;
                                list.Add(squadSummary);
                            }
                            catch (Exception ex)
                            {
                                onError(ex);
                            }
                        }
                    }
                    // The command and its @squadDbID parameter are reused. The first reader has
                    // already been disposed by its using block, so the second query can run on the
                    // same command.
                    cmd.CommandText = "select * from squadSummaryEntry where squadDBID=@squadDbID;";
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                SquadSummaryEntry entry = new SquadSummaryEntry();
                                entry.DbID = reader.GetInt32(reader.GetOrdinal("id"));
                                entry.SummaryDbID = reader.GetInt32(reader.GetOrdinal("summaryDBID"));
                                entry.SquadDbID = reader.GetInt32(reader.GetOrdinal("squadDBId"));
                                entry.SessionID = reader.GetString(reader.GetOrdinal("sessionId"));
                                entry.HostID = reader.GetInt32(reader.GetOrdinal("netHostId"));
                                // Linear search over the loaded summaries for each entry. An entry
                                // whose summary failed to load, or belongs to another squad, finds
                                // no match and is dropped without a call to onError.
                                ISquadSummary targetSummary = list.FirstOrDefault(x => x.DbID == entry.SummaryDbID);
                                if (targetSummary != null)
                                {
                                    // If a summary's Entries were null, the exception would be
                                    // caught below and reported like a bad row.
                                    targetSummary.Entries.Add(entry);

                                }
                            }
                            catch (Exception ex)
                            {
                                onError(ex);
                            }
                        }
                    }
                    
                }
            });
            

            return list.ToArray();
        }
        /// <summary>
        /// Saves a summary. It inserts when DbID is 0, giving the object its new id, and updates by
        /// id otherwise. Entries are not saved here; ReplaceControl does that one entry at a time.
        /// </summary>
        public void OpenStub(ISquadSummary ss)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Parameters.AddWithValue("@guid", ss.Guid.ToString());
                    var pdescription = cmd.Parameters.AddWithValue("@description", ss.Description);
                    var squadDBID = cmd.Parameters.AddWithValue("@squadDBID", ss.SquadDbID);
                    // The boolean is stored as the integer 1 or 0.
                    var pisAllTargets = cmd.Parameters.AddWithValue("@isAllTargets", ss.IsAllTargets ? 1 : 0);
                    if (ss.DbID == 0)
                    {
                        cmd.CommandText = "INSERT INTO squadSummary (guid,squadDBID, description, isAllTargets)VALUES(@guid,@squadDBID, @description, @isAllTargets);";
                        int a=cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // The new id must be on the summary before its entries are saved, because
                        // ReplaceControl rejects entries whose SummaryDbID is 0.
                        ss.DbID = ComponentManager.JoinDisk(con);
                    }
                    else
                    {
                        var pid = cmd.Parameters.AddWithValue("@id", ss.DbID);
                        cmd.CommandText = "update squadSummary set guid=@guid, description=@description, isAllTargets=@isAllTargets, squadDBID=@squadDBID where id=@id;";
                        int a = cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();

                    }
                }

            });

        }
        /// <summary>
        /// Saves one summary entry. It inserts when DbID is 0 and updates by id otherwise. The
        /// entry must already carry the id of a saved summary.
        /// </summary>
        public void ReplaceControl(ISquadSummaryEntry sse)
        {
            db.Allocate(con =>
            {
                // The check runs inside the lambda before any command is created, so an entry with
                // SummaryDbID 0 writes nothing and the exception leaves through the db token.
                if (sse.SummaryDbID == 0)
                    throw new Exception("should save summary first");
                using (var cmd = con.CreateCommand())
                {
                    if (sse.DbID == 0)
                    {
                        cmd.CommandText = "INSERT INTO squadSummaryEntry (summaryDBID ,squadDBID,sessionId,netHostId)VALUES( @summaryDBID, @squadDBID, @sessionId, @netHostId);";
                        var psummaryDBID = cmd.Parameters.AddWithValue("@summaryDBID", sse.SummaryDbID);
                        var sessionId = cmd.Parameters.AddWithValue("@squadDBID", sse.SquadDbID);
                        var psessionId = cmd.Parameters.AddWithValue("@sessionId", sse.SessionID);
                        var pnetHostId = cmd.Parameters.AddWithValue("@netHostId", sse.HostID);
                        int a=cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // As with squads and summaries, the id from ComponentManager.JoinDisk
                        // becomes the entry's DbID.
                        sse.DbID = ComponentManager.JoinDisk(con);
                    }
                    else
                    {
                        // Binding order does not matter because SQLite parameters are matched by
                        // name, so @id can come before the others.
                        var pid = cmd.Parameters.AddWithValue("@id", sse.DbID);
                        cmd.CommandText = "update squadSummaryEntry set summaryDBID=@summaryDBID ,squadDBID=@squadDBID,sessionId=@sessionId,netHostId=@netHostId where id=@id;";
                        var psummaryDBID = cmd.Parameters.AddWithValue("@summaryDBID", sse.SummaryDbID);
                        var sessionId = cmd.Parameters.AddWithValue("@squadDBID", sse.SquadDbID);
                        var psessionId = cmd.Parameters.AddWithValue("@sessionId", sse.SessionID);
                        var pnetHostId = cmd.Parameters.AddWithValue("@netHostId", sse.HostID);
                        int a=cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            });
            
        }
        /// <summary>
        /// Deletes a summary together with its entries. The entries go first since they refer to
        /// the summary through summaryDBID.
        /// </summary>
        public void GenerateAction(int ssdbId)
        {
            db.Allocate(con =>
            { 
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "delete from squadSummaryEntry where summaryDBID=@dbId";
                    var pdbId = cmd.Parameters.AddWithValue("@dbId", ssdbId);
                    int a = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    cmd.CommandText = "delete from squadSummary where id=@dbId";
                    cmd.Parameters.AddWithValue("@dbId", ssdbId);
                    a = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
            });
            
        }
        /// <summary>
        /// Deletes one session row by its own id. Unlike the other ViewBookmark overload, it leaves
        /// summary entries for that session untouched.
        /// </summary>
        public void ViewBookmark(int ssId)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "delete from squadSession where id=@id";
                    cmd.Parameters.AddWithValue("@id", ssId);
                    cmd.ExecuteNonQuery();
                }
            });
        }
        /// <summary>
        /// Deletes a single summary entry by its row id. An id with no row deletes nothing.
        /// </summary>
        public void OpenStore(int sseid)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "delete from squadSummaryEntry where id=@dbid";
                    cmd.Parameters.AddWithValue("@dbid", sseid);
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
            });
            
        }
        /// <summary>
        /// Deletes the entries of one summary that match both session and host. Every duplicate
        /// that matches is removed, not only the first.
        /// </summary>
        public void OpenStore(int summaryDbID, string sessionId, int netHostId)
        {
            db.Allocate(con =>
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "delete from squadSummaryEntry where summaryDBID=@summaryDBID and sessionId=@sessionId and netHostId=@netHostId";
                    var psummaryDBID = cmd.Parameters.AddWithValue("@summaryDBID", summaryDbID);
                    var psessionId = cmd.Parameters.AddWithValue("@sessionId", sessionId);
                    cmd.Parameters.AddWithValue("@netHostId", netHostId);
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
            });
        }
    }
}
