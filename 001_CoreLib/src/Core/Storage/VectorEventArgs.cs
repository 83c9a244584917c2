/*
 * Stores alert configuration and an alert log in SQLite: alerts, their conditions and actions,
 * host-mask and session/host bindings, plus log entries. Every write and read goes through the
 * connection holder in the one field, handing it either an action (Allocate) or a function whose
 * result is returned (JoinDisk). Each save method inserts when the object's ID is 0 and updates
 * otherwise, then writes the new row ID back into the object. JoinDisk(AlertComponentConfigBundle)
 * chains these saves so an alert can reference the IDs of its freshly saved condition and actions.
 * OpenStore reads all five configuration tables into one AlertConfigCollections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Seldevel.Alerts;
using Seldevel.Utils;

namespace CoreLib
{
    public class VectorEventArgs : MenuItemService
	{
        /// <summary>
        /// Supplies the SqliteConnection for every method, through Allocate for writes and deletes
        /// and JoinDisk for reads.
        /// </summary>
        private DirectoryToken<SqliteConnection> propStoreLength;
        private Action<Exception> errorHandler;

		/// <summary>
		/// The connection holder is used as given; the second argument is only stored in
		/// errorHandler.
		/// </summary>
		public VectorEventArgs(DirectoryToken<SqliteConnection> propStoreLength, Action<Exception> activeData)
		{
            this.propStoreLength = propStoreLength;
            this.errorHandler = activeData;
        }

        /// <summary>
        /// Saves a condition, its actions and the alert that ties them together, all inside one
        /// Allocate call so they share the same connection.
        /// </summary>
        public void JoinDisk(AlertComponentConfigBundle propStoreLength)
        {
            this.propStoreLength.Allocate(delegate(SqliteConnection activeData)
            {
                // The condition goes first: if it is new, its ID is only known after this insert,
                // and the alert row below needs that ID.
                this.UpdateFunction(propStoreLength.ConditionConfig, activeData);
                // Each action is saved the same way, so new actions get their IDs before the alert
                // copies them.
                foreach (AlertActionConfig item in propStoreLength.ActionConfigs)
                {
                    this.SelectDockingPane(item, activeData);
                }
                // The IDs are copied only now, after the saves, so a new condition or action
                // contributes its new ID rather than 0.
                propStoreLength.AlertConfig.ConditionID = propStoreLength.ConditionConfig.ID;
                // Takes the IDs in the order of ActionConfigs; for example, actions saved with IDs
                // 3 and 4 give ActionIDs [3, 4], which OrderStub stores as the text "3,4".
                propStoreLength.AlertConfig.ActionIDs = (from aspect in propStoreLength.ActionConfigs
                                                         select aspect.ID).ToList();
                this.OrderStub(propStoreLength.AlertConfig, activeData);
            });
        }

        /// <summary>
        /// Opens a connection through Allocate and delegates to the overload below; use that
        /// overload directly when already inside an Allocate callback.
        /// </summary>
        public void RemoveAspect(HostMaskAlertBinding propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
                RemoveAspect(propStoreLength, activeData));
        }

        /// <summary>
        /// Inserts or updates one row of AlertBindingHostMask, depending on whether the binding's
        /// ID is still 0.
        /// </summary>
        public void RemoveAspect(HostMaskAlertBinding propStoreLength, SqliteConnection activeData)
        {
            using (var aspect = activeData.CreateCommand())
            {
                // An ID of 0 marks a binding that has never been stored, so it gets an INSERT
                // without an ID column.
                if (propStoreLength.ID == 0)
                {
		            var cmdNew = @"INSERT INTO AlertBindingHostMask(`AlertID`, `IPMask`)
					VALUES(@AlertID, @IPMask)";
                    aspect.CommandText = cmdNew;
                }
                else
                {
		            // A nonzero ID names an existing row; only this branch binds @ID.
		            var proceedVersionUpdate = @"UPDATE AlertBindingHostMask SET `AlertID` = @AlertID, `IPMask` = @IPMask WHERE `ID` = @ID";
                    aspect.CommandText = proceedVersionUpdate;
                    aspect.Parameters.AddWithValue("@ID", propStoreLength.ID);
                }
                aspect.Parameters.AddWithValue("@AlertID", propStoreLength.AlertID);
                // The mask is stored as its text form; ClearMenuItem passes that text to
                // NetworkLayoutConfigToken.OpenStub when reading it back.
                aspect.Parameters.AddWithValue("@IPMask", propStoreLength.IPMask.ToString());
                int width = aspect.ExecuteNonQuery();
                aspect.Parameters.Clear();
                // After an insert the object takes the value ComponentManager.JoinDisk returns on
                // this same connection, so later saves of the same object become updates.
                if (propStoreLength.ID == 0)
                {
                    propStoreLength.ID = ComponentManager.JoinDisk(activeData);
                }
            }
        }

        /// <summary>
        /// Opens a connection through Allocate and delegates to the connection overload.
        /// </summary>
        public void Allocate(SessionHostAlertBinding propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
                this.Allocate(propStoreLength, activeData));
        }

        /// <summary>
        /// Inserts or updates one AlertBindingSessionHost row, following the same ID-0 rule as the
        /// host-mask binding.
        /// </summary>
        public void Allocate(SessionHostAlertBinding propStoreLength, SqliteConnection activeData)
        {
            using (var aspect = activeData.CreateCommand())
            {
                if (propStoreLength.ID == 0)
                {
		            var cmdNew = @"
				INSERT INTO AlertBindingSessionHost(`AlertID`, `SessionID`, `HostID`)
					VALUES(@AlertID, @SessionID, @HostID)";
                    aspect.CommandText = cmdNew;
                }
                else
                {
		            var proceedVersionUpdate = @"UPDATE AlertBindingSessionHost SET `AlertID` = @AlertID, `SessionID` = @SessionID, `HostID` = @HostID WHERE `ID` = @ID";
                    aspect.CommandText = proceedVersionUpdate;
                aspect.Parameters.AddWithValue("@ID", propStoreLength.ID);
                }
                aspect.Parameters.AddWithValue("@AlertID", propStoreLength.AlertID);
                aspect.Parameters.AddWithValue("@SessionID", propStoreLength.SessionID);
                aspect.Parameters.AddWithValue("@HostID", propStoreLength.HostID);
                int width = aspect.ExecuteNonQuery();
                aspect.Parameters.Clear();
                // A new binding receives its ID from ComponentManager.JoinDisk on the connection
                // that ran the insert.
                if (propStoreLength.ID == 0)
                {
                    propStoreLength.ID = ComponentManager.JoinDisk(activeData);
                }
            }
        }

        /// <summary>
        /// Opens a connection through Allocate and saves the alert through the overload below.
        /// </summary>
        public void OrderStub(AlertConfig propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
                OrderStub(propStoreLength, activeData));
        }

        /// <summary>
        /// Inserts or updates one Alerts row; ConditionID and ActionIDs must already hold stored
        /// IDs, which JoinDisk(bundle) arranges.
        /// </summary>
        public void OrderStub(AlertConfig propStoreLength, SqliteConnection activeData)
        {
            using (var aspect = activeData.CreateCommand())
            {
                if (propStoreLength.ID == 0)
                {
		            var cmdNew = @"
				INSERT INTO Alerts(`Name`, `ConditionID`, `ActionIDs`)
					VALUES(@Name, @ConditionID, @ActionIDs)";
                    aspect.CommandText = cmdNew;
                }
                else
                {
		            var proceedVersionUpdate = @"UPDATE Alerts SET `Name` = @Name, `ConditionID` = @ConditionID, `ActionIDs` = @ActionIDs WHERE `ID` = @ID";
                    aspect.CommandText = proceedVersionUpdate;
                aspect.Parameters.AddWithValue("@ID", propStoreLength.ID);
                }
                aspect.Parameters.AddWithValue("@Name", propStoreLength.Name);
                aspect.Parameters.AddWithValue("@ConditionID", propStoreLength.ConditionID);
                // ActionIDs are kept as one comma-separated text column; an empty list becomes an
                // empty string, which JoinToolbox reads back as no IDs.
                aspect.Parameters.AddWithValue("@ActionIDs", string.Join(",", propStoreLength.ActionIDs));
                int width = aspect.ExecuteNonQuery();
                aspect.Parameters.Clear();
                // A new alert takes its ID from ComponentManager.JoinDisk on the same connection.
                if (propStoreLength.ID == 0)
                {
                    propStoreLength.ID = ComponentManager.JoinDisk(activeData);
                }
            }
        }

        /// <summary>
        /// Opens a connection through Allocate and saves the action through the overload below.
        /// </summary>
        public void SelectDockingPane(AlertActionConfig propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
                SelectDockingPane(propStoreLength, activeData));
        }

        /// <summary>
        /// Inserts or updates one AlertActions row, choosing by whether the action's ID is 0.
        /// </summary>
        public void SelectDockingPane(AlertActionConfig propStoreLength, SqliteConnection activeData)
        {
            using (var aspect = activeData.CreateCommand())
            {
                if (propStoreLength.ID == 0)
                {
		            var cmdNew = @"INSERT INTO AlertActions(`Name`, `ConfigData`, `ActionType`, `StateTrigger`)
					VALUES(@Name, @ConfigData, @ActionType, @StateTrigger)";
                    aspect.CommandText = cmdNew;
                }
                else
                {
		            var proceedVersionUpdate = @"UPDATE AlertActions SET `Name` = @Name, `ConfigData` = @ConfigData, `ActionType` = @ActionType, `StateTrigger` = @StateTrigger WHERE `ID` = @ID";
                    aspect.CommandText = proceedVersionUpdate;
                    aspect.Parameters.AddWithValue("@ID", propStoreLength.ID);
                }
                aspect.Parameters.AddWithValue("@Name", propStoreLength.Name);
                // ConfigData is stored as its JSON text; IncreaseConfig parses it back with
                // JObject.Parse.
                aspect.Parameters.AddWithValue("@ConfigData", propStoreLength.ConfigData.ToString());
                aspect.Parameters.AddWithValue("@ActionType", propStoreLength.ActionType);
                // The trigger is stored as its Value; IncreaseConfig reads that column as a 16-bit
                // integer and passes it to Enumeration.FromValueOrFirst.
                aspect.Parameters.AddWithValue("@StateTrigger", propStoreLength.StateTrigger.Value);
                aspect.ExecuteNonQuery();
                aspect.Parameters.Clear();
                // A new action takes its ID from ComponentManager.JoinDisk on this connection,
                // which JoinDisk(bundle) relies on before it fills the alert's ActionIDs.
                if (propStoreLength.ID == 0)
                {
                    propStoreLength.ID = ComponentManager.JoinDisk(activeData);
                }
            }
        }

        /// <summary>
        /// Opens a connection through Allocate and saves the condition through the overload below.
        /// </summary>
        public void UpdateFunction(AlertConditionConfig propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
                UpdateFunction(propStoreLength, activeData));
        }

        /// <summary>
        /// Inserts or updates one AlertConditions row, choosing by whether the condition's ID is 0.
        /// </summary>
        public void UpdateFunction(AlertConditionConfig propStoreLength, SqliteConnection activeData)
        {
            using (var aspect = activeData.CreateCommand())
            {
                if (propStoreLength.ID == 0)
                {
		            var cmdNew = @"
				INSERT INTO AlertConditions(`Name`, `ConfigData`, `ConditionType`)
					VALUES(@Name, @ConfigData, @ConditionType)";
                    aspect.CommandText = cmdNew;
                }
                else
                {
		            var proceedVersionUpdate = @"
				UPDATE AlertConditions SET
					`Name` = @Name, `ConfigData` = @ConfigData, `ConditionType` = @ConditionType
					WHERE `ID` = @ID";
                    aspect.CommandText = proceedVersionUpdate;
                    aspect.Parameters.AddWithValue("@ID", propStoreLength.ID);
                }
                aspect.Parameters.AddWithValue("@Name", propStoreLength.Name);
                // ConfigData is written as JSON text and parsed back as a JObject by CleanXmlFile.
                aspect.Parameters.AddWithValue("@ConfigData", propStoreLength.ConfigData.ToString());
                aspect.Parameters.AddWithValue("@ConditionType", propStoreLength.ConditionType);
                int width = aspect.ExecuteNonQuery();
                aspect.Parameters.Clear();
                // A new condition takes its ID from ComponentManager.JoinDisk; JoinDisk(bundle)
                // reads that ID right after this call.
                if (propStoreLength.ID == 0)
                {
		            propStoreLength.ID = ComponentManager.JoinDisk(activeData);
                }
            }
        }

        /// <summary>
        /// Deletes the host-mask binding whose ID equals the given value; no row matching means
        /// nothing is removed and no error is raised here.
        /// </summary>
        public void ViewBookmark(string propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
            {
                using (var bookmarkCommandBuilder = activeData.CreateCommand())
                {
		            bookmarkCommandBuilder.CommandText = "DELETE FROM AlertBindingHostMask WHERE `ID` = @ID";
                    bookmarkCommandBuilder.Parameters.AddWithValue("@ID", propStoreLength);
                    int width = bookmarkCommandBuilder.ExecuteNonQuery();
                    bookmarkCommandBuilder.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Deletes the session/host binding with the given ID, the same way as ViewBookmark.
        /// </summary>
        public void OpenStub(string propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
            {
                using (var bookmarkCommandBuilder = activeData.CreateCommand())
                {
		            bookmarkCommandBuilder.CommandText = "DELETE FROM AlertBindingSessionHost WHERE `ID` = @ID";
                    bookmarkCommandBuilder.Parameters.AddWithValue("@ID", propStoreLength);
                    int width = bookmarkCommandBuilder.ExecuteNonQuery();
                    bookmarkCommandBuilder.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Deletes one row from Alerts by ID; only that row is touched, so its condition and action
        /// rows remain in their own tables.
        /// </summary>
        public void LoadSolution(string propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
            {
                using (var bookmarkCommandBuilder = activeData.CreateCommand())
                {
		            bookmarkCommandBuilder.CommandText = "DELETE FROM Alerts WHERE `ID` = @ID";
                    bookmarkCommandBuilder.Parameters.AddWithValue("@ID", propStoreLength);
                    int width = bookmarkCommandBuilder.ExecuteNonQuery();
                    bookmarkCommandBuilder.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Deletes one row from AlertActions by ID.
        /// </summary>
        public void GenerateAction(string propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
            {
                using (var bookmarkCommandBuilder = activeData.CreateCommand())
                {
		            bookmarkCommandBuilder.CommandText = "DELETE FROM AlertActions WHERE `ID` = @ID";
                    bookmarkCommandBuilder.Parameters.AddWithValue("@ID", propStoreLength);
                    int width = bookmarkCommandBuilder.ExecuteNonQuery();
                    bookmarkCommandBuilder.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Deletes one row from AlertConditions by ID.
        /// </summary>
        public void ReplaceControl(string propStoreLength)
        {
            this.propStoreLength.Allocate(activeData =>
            {
                using (var bookmarkCommandBuilder = activeData.CreateCommand())
                {
		            bookmarkCommandBuilder.CommandText = "DELETE FROM AlertConditions WHERE `ID` = @ID";
                    bookmarkCommandBuilder.Parameters.AddWithValue("@ID", propStoreLength);
                    int width = bookmarkCommandBuilder.ExecuteNonQuery();
                    bookmarkCommandBuilder.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Returns what the connection holder's JoinDisk returns for the reader below.
        /// </summary>
        public IEnumerable<HostMaskAlertBinding> ClearMenuItem()
        {
            return propStoreLength.JoinDisk(ClearMenuItem);
        }

        /// <summary>
        /// An iterator: the SELECT runs only once the sequence is enumerated, and the command and
        /// reader are disposed when enumeration ends or the enumerator is disposed.
        /// </summary>
        private IEnumerable<HostMaskAlertBinding> ClearMenuItem(SqliteConnection propStoreLength)
        {
            using (SqliteCommand cmd = propStoreLength.CreateCommand())
            {
		        cmd.CommandText = @"
				SELECT
					`ID`,
					`AlertID`,
					`IPMask`
				FROM AlertBindingHostMask";
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    // Column positions are looked up by name once, before the loop, so each row is
                    // read by index and the SELECT's column order does not matter.
                    int firstContainer = rdr.GetOrdinal("ID");
                    int sessionCache = rdr.GetOrdinal("AlertID");
                    int childUri = rdr.GetOrdinal("IPMask");
                    while (rdr.Read())
                    {
                        HostMaskAlertBinding obj = new HostMaskAlertBinding();
		                obj.ID = rdr.GetInt32(firstContainer);
                        obj.AlertID = rdr.GetInt32(sessionCache);
                        // The stored mask text is turned back into a mask by
                        // NetworkLayoutConfigToken.OpenStub.
                        obj.IPMask = Utils.NetworkLayoutConfigToken.OpenStub(rdr.GetString(childUri));
                        yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Returns what JoinDisk returns for the session/host binding reader below.
        /// </summary>
        public IEnumerable<SessionHostAlertBinding> DeleteCommand()
        {
            return propStoreLength.JoinDisk(DeleteCommand);
        }

        /// <summary>
        /// An iterator over every AlertBindingSessionHost row; the query runs only on enumeration.
        /// </summary>
        private IEnumerable<SessionHostAlertBinding> DeleteCommand(SqliteConnection propStoreLength)
        {
            using (SqliteCommand cmd = propStoreLength.CreateCommand())
            {
		        cmd.CommandText = @"
				SELECT
					`ID`,
					`AlertID`,
					`SessionID`,
					`HostID`
				FROM AlertBindingSessionHost";
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    int firstContainer = rdr.GetOrdinal("ID");
                    int sessionCache = rdr.GetOrdinal("AlertID");
                    int childUri = rdr.GetOrdinal("SessionID");
                    int activeCancel = rdr.GetOrdinal("HostID");
                    while (rdr.Read())
                    {
                        SessionHostAlertBinding obj = new SessionHostAlertBinding();
		                obj.ID = rdr.GetInt32(firstContainer);
                        obj.AlertID = rdr.GetInt32(sessionCache);
                        // SessionID is text in this table, unlike AlertID and HostID, which are
                        // read as 32-bit integers.
                        obj.SessionID = rdr.GetString(childUri);
                        obj.HostID = rdr.GetInt32(activeCancel);
                        yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Returns what JoinDisk returns for the alert reader below.
        /// </summary>
        public IEnumerable<AlertConfig> JoinToolbox()
        {
            return propStoreLength.JoinDisk(JoinToolbox);
        }

        /// <summary>
        /// An iterator over every Alerts row, rebuilding each alert's list of action IDs from its
        /// comma-separated column.
        /// </summary>
        private IEnumerable<AlertConfig> JoinToolbox(SqliteConnection propStoreLength)
        {
            using (SqliteCommand cmd = propStoreLength.CreateCommand())
            {
		        cmd.CommandText = @"
				SELECT
					`ID`,
					`Name`,
					`ConditionID`,
					`ActionIDs`
				FROM Alerts";
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    int firstContainer = rdr.GetOrdinal("ID");
                    int sessionCache = rdr.GetOrdinal("Name");
                    int childUri = rdr.GetOrdinal("ConditionID");
                    int activeCancel = rdr.GetOrdinal("ActionIDs");
                    while (rdr.Read())
                    {
                        AlertConfig obj = new AlertConfig();
                        obj.ID = rdr.GetInt32(firstContainer);
                        obj.Name = rdr.GetString(sessionCache);
                        obj.ConditionID = rdr.GetInt32(childUri);
                        // Splits on commas, dropping empty parts, so "3,4" gives [3, 4] and ""
                        // gives an empty list; a part that is not an integer makes int.Parse throw
                        // a FormatException. AddRange here needs ActionIDs to be a list already
                        // after construction.
                        obj.ActionIDs.AddRange(from s in rdr.GetString(activeCancel).Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                               select int.Parse(s));
                        yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Returns what JoinDisk returns for the condition reader below.
        /// </summary>
        public IEnumerable<AlertConditionConfig> CleanXmlFile()
        {
            return propStoreLength.JoinDisk(CleanXmlFile);
        }

        /// <summary>
        /// An iterator over every AlertConditions row; ConfigData must hold a JSON object, or
        /// JObject.Parse throws while the row is read.
        /// </summary>
        private IEnumerable<AlertConditionConfig> CleanXmlFile(SqliteConnection propStoreLength)
        {
            using (SqliteCommand cmd = propStoreLength.CreateCommand())
            {
		        cmd.CommandText = @"
				SELECT
					`Name`,
					`ConfigData`,
					`ConditionType`,
					`ID`
				FROM AlertConditions";
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    // The ordinals follow the SELECT's order, with Name first and ID last, which
                    // is why firstContainer points at Name here.
                    int firstContainer = rdr.GetOrdinal("Name");
                    int sessionCache = rdr.GetOrdinal("ConfigData");
                    int childUri = rdr.GetOrdinal("ConditionType");
                    int activeCancel = rdr.GetOrdinal("ID");
                    while (rdr.Read())
                    {
                        AlertConditionConfig obj = new AlertConditionConfig();
                        obj.Name = rdr.GetString(firstContainer);
                        obj.ConfigData = Newtonsoft.Json.Linq.JObject.Parse(rdr.GetString(sessionCache));
                        obj.ConditionType = rdr.GetString(childUri);
                        obj.ID = rdr.GetInt32(activeCancel);
                        yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Returns what JoinDisk returns for the action reader below.
        /// </summary>
        public IEnumerable<AlertActionConfig> IncreaseConfig()
        {
            return propStoreLength.JoinDisk(IncreaseConfig);
        }

        /// <summary>
        /// An iterator over every AlertActions row, parsing ConfigData as a JSON object and turning
        /// the stored trigger number back into a ConditionStateTrigger.
        /// </summary>
        private IEnumerable<AlertActionConfig> IncreaseConfig(SqliteConnection propStoreLength)
        {
            using (SqliteCommand cmd = propStoreLength.CreateCommand())
            {
		        cmd.CommandText = @"
				SELECT
					`ID`,
					`Name`,
					`ConfigData`,
					`ActionType`,
					`StateTrigger`
				FROM AlertActions";
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    int firstContainer = rdr.GetOrdinal("ID");
                    int sessionCache = rdr.GetOrdinal("Name");
                    int childUri = rdr.GetOrdinal("ConfigData");
                    int activeCancel = rdr.GetOrdinal("ActionType");
                    int logMap = rdr.GetOrdinal("StateTrigger");
                    while (rdr.Read())
                    {
                        AlertActionConfig obj = new AlertActionConfig();
                        obj.ID = rdr.GetInt32(firstContainer);
                        obj.Name = rdr.GetString(sessionCache);
                        obj.ConfigData = Newtonsoft.Json.Linq.JObject.Parse(rdr.GetString(childUri));
                        obj.ActionType = rdr.GetString(activeCancel);
                        // The column is read as Int16, so the stored trigger values have to fit in
                        // 16 bits.
                        obj.StateTrigger = Enumeration.FromValueOrFirst<ConditionStateTrigger>(rdr.GetInt16(logMap));
                        yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Loads every configuration table in one JoinDisk call by way of ReplaceVector.
        /// </summary>
        public AlertConfigCollections OpenStore()
        {
            return propStoreLength.JoinDisk(ReplaceVector);
        }

        /// <summary>
        /// Appends one log entry and then trims AlertLog so that only entries within activeData of
        /// the newest ID remain, both inside a single Allocate call.
        /// </summary>
        public void SaveSolution(AlertLogEntry propStoreLength, int activeData)
        {
            this.propStoreLength.Allocate(delegate(SqliteConnection writerCanWrite)
            {
                using (var aspect = writerCanWrite.CreateCommand())
                {
		            var proceedVersionUpdate = @"
				INSERT INTO AlertLog(`AlertID`, `ActionID`, `ActionType`, `ConditionID`, `SessionID`,
					`HostID`, `Timestamp`, `ConditionState`, `ActionDesc`)
					VALUES(@AlertID, @ActionID, @ActionType, @ConditionID, @SessionID,
						@HostID, @Timestamp, @ConditionState, @ActionDesc)";
                    aspect.CommandText = proceedVersionUpdate;
                    // AlertLogEntry names its fields AlertActionID, AlertActionType and
                    // AlertConditionID, while the columns are ActionID, ActionType and
                    // ConditionID; UpdateOptions maps them back the same way.
                    aspect.Parameters.AddWithValue("@AlertID", propStoreLength.AlertID);
                    aspect.Parameters.AddWithValue("@ActionID", propStoreLength.AlertActionID);
                    aspect.Parameters.AddWithValue("@ActionType", propStoreLength.AlertActionType);
                    aspect.Parameters.AddWithValue("@ConditionID", propStoreLength.AlertConditionID);
                    aspect.Parameters.AddWithValue("@SessionID", propStoreLength.SessionID);
                    aspect.Parameters.AddWithValue("@HostID", propStoreLength.HostID);
                    // The timestamp is converted by PluginListConfigToken.SelectDockingPane before
                    // storage; UpdateOptions reads the column as Int64 and passes it to
                    // PluginListConfigToken.UpdateFunction.
                    aspect.Parameters.AddWithValue("@Timestamp", Utils.PluginListConfigToken.SelectDockingPane(propStoreLength.Timestamp));
                    aspect.Parameters.AddWithValue("@ConditionState", propStoreLength.ConditionState);
		            // A null ActionDesc is stored as an empty string, so UpdateOptions can read
		            // the column with GetString.
		            aspect.Parameters.AddWithValue("@ActionDesc", (object)propStoreLength.ActionDesc ?? ((object)string.Empty));
                    aspect.ExecuteNonQuery();
                    // The insert's parameters are cleared so the same command can be reused for
                    // the trim, which binds only @MaxID.
                    aspect.Parameters.Clear();
		            // Deletes every row whose ID is at or below the newest ID minus activeData:
		            // with a newest ID of 150 and activeData of 100, rows 1 to 50 go and 51 to 150
		            // stay; with activeData of 0 the entry just inserted is removed as well. When
		            // IDs have gaps, fewer than activeData rows may remain.
		            aspect.CommandText = "DELETE FROM AlertLog WHERE `ID` <= (SELECT MAX(`ID`) FROM AlertLog) - @MaxID";
                    aspect.Parameters.AddWithValue("@MaxID", activeData);
                    aspect.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Returns what JoinDisk returns for the log reader below.
        /// </summary>
        public IEnumerable<AlertLogEntry> UpdateOptions()
        {
            return propStoreLength.JoinDisk(UpdateOptions);
        }

        /// <summary>
        /// An iterator over every AlertLog row, reversing the conversions SaveSolution applies on
        /// write.
        /// </summary>
        private IEnumerable<AlertLogEntry> UpdateOptions(SqliteConnection propStoreLength)
        {
            using (SqliteCommand cmd = propStoreLength.CreateCommand())
            {
		        cmd.CommandText = @"SELECT
				`ID`,
				`AlertID`,
				`ActionID`,
				`ActionType`,
				`ConditionID`,
				`SessionID`,
				`HostID`,
				`Timestamp`,
				`ConditionState`,
				`ActionDesc`
			FROM AlertLog";
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    int firstContainer = rdr.GetOrdinal("ID");
                    int sessionCache = rdr.GetOrdinal("AlertID");
                    int childUri = rdr.GetOrdinal("ActionID");
                    int activeCancel = rdr.GetOrdinal("ActionType");
                    int conditionOrdinal = rdr.GetOrdinal("ConditionID");
                    int logMap = rdr.GetOrdinal("SessionID");
                    int logMap2 = rdr.GetOrdinal("HostID");
                    int logMap3 = rdr.GetOrdinal("Timestamp");
                    int logMap4 = rdr.GetOrdinal("ConditionState");
                    int versionAvailable = rdr.GetOrdinal("ActionDesc");
                    while (rdr.Read())
                    {
                        AlertLogEntry obj = new AlertLogEntry();
                        obj.ID = rdr.GetInt32(firstContainer);
                        obj.AlertID = rdr.GetInt32(sessionCache);
                        obj.AlertActionID = rdr.GetInt32(childUri);
                        obj.AlertActionType = rdr.GetString(activeCancel);
                        obj.AlertConditionID = rdr.GetInt32(conditionOrdinal);
                        obj.SessionID = rdr.GetString(logMap);
                        obj.HostID = rdr.GetInt32(logMap2);
                        obj.Timestamp = Utils.PluginListConfigToken.UpdateFunction(rdr.GetInt64(logMap3));
                        // The stored integer is cast straight to ConditionTriggeredState, so
                        // values outside the enum still come through as that type.
                        obj.ConditionState = (ConditionTriggeredState)rdr.GetInt32(logMap4);
                        obj.ActionDesc = rdr.GetString(versionAvailable);
		                yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Fills one AlertConfigCollections from all five configuration tables on a single
        /// connection; each AddRange enumerates its reader to the end, so every query runs and
        /// finishes here, one after another, rather than later in the caller.
        /// </summary>
        private AlertConfigCollections ReplaceVector(SqliteConnection propStoreLength)
        {
		        AlertConfigCollections alertConfigCollections = new AlertConfigCollections();
            alertConfigCollections.HostMaskAlertBindings.AddRange(ClearMenuItem(propStoreLength));
            alertConfigCollections.SessionHostAlertBindings.AddRange(DeleteCommand(propStoreLength));
            alertConfigCollections.AlertConfigs.AddRange(JoinToolbox(propStoreLength));
            alertConfigCollections.ConditionConfigs.AddRange(CleanXmlFile(propStoreLength));
            alertConfigCollections.ActionsConfigs.AddRange(IncreaseConfig(propStoreLength));
            return alertConfigCollections;
        }
	}
}
