/*
 * Persists one session's settings, hosts, routes (numbered hop lists of hosts), timed traces
 * holding per-hop float latencies, and comments to SQLite, and rebuilds them into the caller's
 * PaneTable and Hosts objects. A session is bound either by CleanAssistant, which takes a
 * per-session lock and reads its settings row, or by OpenStub, which writes a new row and assigns
 * DbID. Most later writes return early unless ShowPciture holds, and they throw or return when
 * OrderStub (DbID > 0) is false. Loaded rows are matched to objects already in memory by DbID, so
 * traces share one route object. Latencies are stored as raw float bytes, and a trace whose first
 * latency equals MenuFactory.sessionCache marks the start of an mtr run rather than a measurement.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Utils;

namespace CoreLib
{
	public partial class DiskCollection : AspectProvider
	{
		List<DialogQueue> dialogQueues = new List<DialogQueue>();
		/// <summary>
		/// Route IDs whose background deletion is under way in ExtractAssembly, used as a
		/// concurrent set with null values so that two overlapping cleanups never delete the same
		/// route at once.
		/// </summary>
		ConcurrentDictionary<int, object> deletingRoutes = new ConcurrentDictionary<int, object>();

		/// <summary>
		/// Raised by ExtractAssembly with the missing route IDs, the missing trace IDs, the number
		/// of rows deleted and any errors caught.
		/// </summary>
		public event TreeNodeStack JoinDisk;

		/// <summary>
		/// Raised by DisableDockingPane.
		/// </summary>
		public event Action RemoveAspect;

		/// <summary>
		/// Raised by OpenOutline once a trace, its route and its hosts have all been written.
		/// </summary>
		public event Action<QueueSet> Allocate;

		int dbID;
		string sessionID;
		long hubSessionID;
		string sentinelID;
		long hubSentinelID;
		string magnetoID;
		CollectorMode collectorMode;
		SessionPersistenceMode persistenceMode;
		int adHocLoadCycles;
		string originalTarget;
		DynamicDnsMode dynamicDnsMode;
		/// <summary>
		/// Every database access goes through this token's JoinDisk (returns a value), Allocate or
		/// RemoveAspect, each of which hands a SqliteConnection to the lambda.
		/// </summary>
		DirectoryToken<SqliteConnection> database;
		/// <summary>
		/// Lock object held while this instance owns the session. It is a public field so it can be
		/// swapped by ref with Interlocked.Exchange, which ensures only one caller gets the old
		/// value.
		/// </summary>
		public PathLoader SessionLock;
		readonly Action<Exception> errorHandler;
		StreamService streamService;
		/// <summary>
		/// The most recent trace written by AllocateVector. A synthesized start marker is kept from
		/// being dated before it.
		/// </summary>
		QueueSet lastInsertedTrace;

		public int DbID
		{
			get
			{
				return dbID;
			}
			private set
			{
				dbID = value;
			}
		}

		public string SessionID
		{
			get
			{
				return sessionID;
			}
			set
			{
				sessionID = value;
			}
		}

		public long HubSessionID
		{
			get
			{
				return hubSessionID;
			}
			set
			{
				hubSessionID = value;
			}
		}

		public string SentinelID
		{
			get
			{
				return sentinelID;
			}
			set
			{
				sentinelID = value;
			}
		}

		public long HubSentinelID
		{
			get
			{
				return hubSentinelID;
			}
			set
			{
				hubSentinelID = value;
			}
		}

		public string MagnetoID
		{
			get
			{
				return magnetoID;
			}
			set
			{
				magnetoID = value;
			}
		}

		public CollectorMode CollectorMode
		{
			get
			{
				return collectorMode;
			}
			set
			{
				collectorMode = value;
			}
		}

		public SessionPersistenceMode PersistenceMode
		{
			get
			{
				return persistenceMode;
			}
			private set
			{
				persistenceMode = value;
			}
		}

		public int AdHocLoadCycles
		{
			get
			{
				return adHocLoadCycles;
			}
			private set
			{
				adHocLoadCycles = value;
			}
		}

		/// <summary>
		/// True once the session has a positive database row ID. Many write methods check this
		/// before they touch the database.
		/// </summary>
		public bool OrderStub
		{
			get { return DbID > 0; }
		}

		public string OriginalTarget
		{
			get
			{
				return originalTarget;
			}
			set
			{
				originalTarget = value;
			}
		}

		public DynamicDnsMode DynamicDnsMode
		{
			get
			{
				return dynamicDnsMode;
			}
			set
			{
				dynamicDnsMode = value;
			}
		}

		public bool NoEntitiesInserted { get; set; } = false;

		/// <summary>
		/// A dbID of 0 means the session has no row yet. OpenStub creates one only in that state.
		/// </summary>
		public DiskCollection
			(	StreamService streamService
			,	DirectoryToken<SqliteConnection> database
			, 	int dbID
			, 	Action<Exception> errorHandler)
		{
			DbID = dbID;
			this.streamService = streamService;
			this.database = database;
			this.errorHandler = errorHandler;
		}

		public void DisableDockingPane()
		{
			RemoveAspect?.Invoke ();
		}

		/// <summary>
		/// Checks whether the settings' JoinDisk and RemoveAspect times have moved off their unset
		/// values (MaxValue and MinValue). SaveSolution then uses them as the earliest and latest
		/// loaded times.
		/// </summary>
		bool InsertBuilder(PaneTable settings)
		{
			return 		settings.JoinDisk != DateTime.MaxValue
					|| 	settings.RemoveAspect != DateTime.MinValue;
		}

		public virtual void SelectDockingPane()
		{
			UpdateFunction();
		}

		/// <summary>
		/// Interlocked.Exchange nulls SessionLock and returns the old value in one step. Of several
		/// concurrent callers, only one receives the non-null lock and calls Allocate on it.
		/// </summary>
		public void UpdateFunction()
		{
			PathLoader previousLock = Interlocked.Exchange<PathLoader>(ref SessionLock, null);
			if (previousLock == null) {
				return;
			}
			previousLock.Allocate ();
		}

		/// <summary>
		/// Runs the connection overload through database.JoinDisk and returns its result.
		/// </summary>
		public bool CleanAssistant(string sessionId, bool lockSession = true)
		{
			return database.JoinDisk
							(
								conn => CleanAssistant(sessionId, conn, lockSession)
							);
		}

		/// <summary>
		/// Binds this instance to sessionId and loads the session's settings row. It returns true
		/// only when the row exists and holds a positive ID.
		/// </summary>
		public bool CleanAssistant(string sessionId, SqliteConnection conn, bool lockSession = true)
		{
			if (lockSession)
			{
				// Any lock held for an earlier session is given up first, so switching sessions
				// never holds two locks.
				PathLoader previousLock = Interlocked.Exchange<PathLoader>(ref SessionLock, null);
				if (previousLock != null) {
					previousLock.Allocate ();
				}
				// The lock name is built from a fixed string plus sessionId. An existing lock is
				// reused if RemoveAspect finds one; otherwise a new PathLoader is created under
				// that name.
				if (!PathLoader.RemoveAspect(RegistryInvoker.JoinDisk(MenuItemInfo.JoinDisk(21325), sessionId), out SessionLock)) {
					SessionLock = new PathLoader(1, 1, RegistryInvoker.JoinDisk(MenuItemInfo.JoinDisk(21325), sessionId));
				}
				// If JoinDisk(50) fails, another holder owns the session. SessionLock is cleared
				// so UpdateFunction will not later call Allocate on a lock this instance never
				// got.
				if (!SessionLock.JoinDisk (50)) {
					SessionLock = null;
					throw new SessionAlreadyInUseException(MenuItemInfo.JoinDisk(21358));
				}
			}
			// SessionID must be set before the query, because it is the query's parameter value.
			SessionID = sessionId;
			bool loaded = false;
			using (SqliteCommand databaseCmd = conn.CreateCommand()) {
				databaseCmd.CommandText = MenuItemInfo.JoinDisk(21463);
				databaseCmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(10689), SessionID.ToString());
				using (SqliteDataReader configReader = databaseCmd.ExecuteReader()) {
					if (configReader.Read ()) {
						DbID = configReader.GetInt32(0);
						// Column 1 may be NULL. The `as long?` cast then yields no value, and the
						// mode falls back to 0.
						var mode = configReader.GetValue(1) as long?;
						// The mode read here is assigned to PersistenceMode.
						PersistenceMode = (SessionPersistenceMode)(mode.HasValue ? mode.GetValueOrDefault() : 0);
						OriginalTarget = configReader.GetString(2);
						DynamicDnsMode = (DynamicDnsMode)configReader.GetInt32(3);
						MagnetoID = configReader.IsDBNull(4) ? "" : configReader.GetString(4);
						SentinelID = configReader.IsDBNull(5) ? "" : configReader.GetString(5);
						HubSentinelID = configReader.IsDBNull(6) ? 0 : configReader.GetInt64(6);
						// Column 7 goes through a byte cast, matching how OpenStub writes
						// CollectorMode as (int)(byte).
						CollectorMode = (CollectorMode)(byte)configReader.GetInt32(7);
						HubSessionID = configReader.IsDBNull(8) ? 0 : configReader.GetInt64(8);
						// If no row matches, loaded stays false and DbID keeps its previous value.
						loaded = DbID > 0;
					}
				}
			}
			return loaded;
		}

		public void ViewBookmark()
		{
			NoEntitiesInserted = true;
		}

		/// <summary>
		/// Creates the session's database records and then saves everything already in memory. It
		/// returns false without writing when the session already has a DbID or ShowPciture is
		/// false.
		/// </summary>
		public bool OpenStub (PaneTable settings, Hosts hosts)
		{
			if (DbID != 0 || ! ShowPciture) {
				return false;
			}
			database.Allocate (conn =>
			{
				using (SqliteTransaction tran = conn.BeginTransaction()) {
					using (SqliteCommand cmd = conn.CreateCommand()) {
						cmd.CommandText = MenuItemInfo.JoinDisk(82415);
						cmd.ExecuteNonQuery ();
						cmd.Parameters.Clear();
						// The session's new ID is read back right after the first statement,
						// because every later statement in this transaction is keyed by it.
						DbID = ComponentManager.JoinDisk (conn);
						cmd.CommandText = MenuItemInfo.JoinDisk(82486);
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(25528), (int)((byte)CollectorMode));
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23921), (int)PersistenceMode);
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(24105), (int)DynamicDnsMode);
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(10689), SessionID.ToString());
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(83218), OriginalTarget);
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
						cmd.ExecuteNonQuery ();
						cmd.Parameters.Clear();
						// Optional identifiers are written only when set. Empty strings and zero
						// IDs produce no statement.
						if (! string.IsNullOrEmpty (MagnetoID)) {
							cmd.CommandText = MenuItemInfo.JoinDisk(83255);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(83374), MagnetoID);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
							cmd.ExecuteNonQuery ();
							cmd.Parameters.Clear();
						}
						if (! string.IsNullOrEmpty (SentinelID)) {
							cmd.CommandText = MenuItemInfo.JoinDisk(83395);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(83518), SentinelID);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
							cmd.ExecuteNonQuery ();
							cmd.Parameters.Clear();
						}
						if (HubSentinelID != 0) {
							cmd.CommandText = MenuItemInfo.JoinDisk(83541);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(83677), HubSentinelID);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
							cmd.ExecuteNonQuery ();
							cmd.Parameters.Clear();
						}
						if (HubSessionID != 0) {
							cmd.CommandText = MenuItemInfo.JoinDisk(83706);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(83838), HubSessionID);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
							cmd.ExecuteNonQuery ();
							cmd.Parameters.Clear();
						}
						// A new session requires a target host that is not yet stored. The host
						// row is inserted, its new ID is read back, and that ID is linked to the
						// session. A target host that already has a DbID aborts the whole
						// transaction with an exception.
						if (hosts.TargetHost.DbID == 0) {
							cmd.CommandText = MenuItemInfo.JoinDisk(83865);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(12925), DbID);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(16950), hosts.TargetHost.IPAddress.ToString());
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(16957), hosts.TargetHost.HostName);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(16966), hosts.TargetHost.AliasName);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(10710), hosts.TargetHost.HostID);
							cmd.ExecuteNonQuery ();
							cmd.Parameters.Clear();
							int targetDbID = ComponentManager.JoinDisk (conn);
							hosts.TargetHost.DbID = targetDbID;
							cmd.CommandText = MenuItemInfo.JoinDisk(84085);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(84208), targetDbID);
							cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
							cmd.ExecuteNonQuery ();
							cmd.Parameters.Clear();
							hosts.TargetHost.DbID = targetDbID;
						}
						else {
							throw new Exception(MenuItemInfo.JoinDisk(84231));
						}
						tran?.Commit ();
					}
				}
				// UpdateOptions persists all hosts, routes, traces and comments. Its own call to
				// OpenStub returns false at once, because DbID is now non-zero, so there is no
				// recursion.
				UpdateOptions (settings, hosts, null);
			});
			streamService.HideOptions ();
			return true;
		}

		/// <summary>
		/// Final check after a load: the rebuilt Hosts must have a target host, otherwise
		/// ArgumentOutOfRangeException is thrown.
		/// </summary>
		void UnregisterNetwork(Hosts hosts)
		{
			if (hosts.TargetHost == null) {
				throw new ArgumentOutOfRangeException(MenuItemInfo.JoinDisk(21807));
			}
		}

		/// <summary>
		/// Lambdas cannot capture out parameters, so the timestamps go through locals. The locals
		/// are pre-set to UtcNow and copied out after database.RemoveAspect returns.
		/// </summary>
		public void LoadSolution
		(
			PaneTable settings
			, Hosts hosts
			, out DateTime requestStartedTimestamp
			, out DateTime requestEndedTimestamp
		)
		{
			DateTime startedTimestamp = DateTime.UtcNow;
			DateTime endedTimestamp = DateTime.UtcNow;
			database.RemoveAspect (conn =>
			{
				LoadSolution (settings, hosts, out startedTimestamp, out endedTimestamp, conn);
			});
			requestStartedTimestamp = startedTimestamp;
			requestEndedTimestamp = endedTimestamp;
		}

		/// <summary>
		/// Order matters. The timestamp reads throw if the session is not persisted. Hosts are
		/// rebuilt before any route, because route hops resolve hosts by DbID. Magneto collectors
		/// skip restoring the most recently used route.
		/// </summary>
		public void LoadSolution
		(
			PaneTable settings
			, Hosts hosts
			, out DateTime requestStartedTimestamp
			, out DateTime requestEndedTimestamp
			, SqliteConnection conn
		)
		{
			OpenPlugin (out requestStartedTimestamp, out requestEndedTimestamp, conn);
			RebuildHosts (settings, hosts, conn);
			if (CollectorMode != CollectorMode.Magneto) {
				QuoteAssistant (settings, hosts, conn);
			}
			RebuildComments (settings, conn);
			UnregisterNetwork (hosts);
		}

		void DeployBitmap(out DateTime requestStartedTimestamp, SqliteConnection conn)
		{
			string requestStartedTimeStampQuery = MenuItemInfo.JoinDisk(21870);
			GetTimeStamp (out requestStartedTimestamp, conn, requestStartedTimeStampQuery);
		}

		void BatchBuildRegistry(out DateTime requestEndedTimestamp, SqliteConnection conn)
		{
			string requestEndedTimeStampQuery = MenuItemInfo.JoinDisk(22018);
			GetTimeStamp (out requestEndedTimestamp, conn, requestEndedTimeStampQuery);
		}

		/// <summary>
		/// Reads a single time value for this session. Both a NULL value and an empty result fall
		/// back to DateTime.UtcNow. Stored longs are converted by
		/// PluginListConfigToken.UpdateFunction.
		/// </summary>
		void GetTimeStamp
		(
			out DateTime requestTimestamp
			, SqliteConnection conn
			, string requestTimestampQuery
		)
		{
			if (! ShowPciture) {
				throw new PersistenceNotInitializedException(MenuItemInfo.JoinDisk(22166));
			}
			if (!OrderStub) {
				throw new SessionHasNotBeenPersistedException(MenuItemInfo.JoinDisk(22166));
			}
			using (SqliteCommand cmd = conn.CreateCommand()) {
				cmd.CommandText = requestTimestampQuery;
				cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(10244), DbID);
				using (SqliteDataReader resReader = cmd.ExecuteReader()) {
					// Only the first row is used; the method returns from inside the loop.
					while (resReader.Read()) {
						object result = resReader.GetValue (0);
						requestTimestamp = result == DBNull.Value ? DateTime.UtcNow : PluginListConfigToken.UpdateFunction ((long)result);
						return;
					}
				}
			}
			requestTimestamp = DateTime.UtcNow;
		}

		/// <summary>
		/// Load the min and max times from the db
		/// </summary>
		public void OpenPlugin
		(
			out DateTime requestStartedTimestamp
			, out DateTime requestEndedTimestamp
			, SqliteConnection conn
		)
		{
			DeployBitmap (out requestStartedTimestamp, conn);
			BatchBuildRegistry (out requestEndedTimestamp, conn);
		}

		/// <summary>
		/// Returns up to `limit` route rows for this session, reusing in-memory routes with the
		/// same DbID and loading hops for any route not yet complete.
		/// </summary>
		public List<WindowTable> GenerateAction
		(
			PaneTable settings
			, Hosts hosts
			, int limit
		)
		{
			return database.JoinDisk (conn =>
			{
				var routes = new List<WindowTable>();
				using (SqliteCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(84340), DbID, limit);
					using (SqliteDataReader reader = cmd.ExecuteReader()) {
						while (reader.Read()) {
							long routeDbID = reader.GetInt64(0);
							WindowTable route = null;
							foreach (WindowTable existingRoute in settings.Routes.OpenTraces) {
								if (existingRoute.DbID == routeDbID) {
									route = existingRoute;
									break;
								}
							}
							// New routes are built from the row's popularity. A non-null RouteID
							// is registered with TryOpenTrace. A null RouteID goes through
							// LoadHost, and ChangeOptions then saves the RouteID the route now
							// carries.
							if (route == null) {
								int popularity = reader.GetInt32(1);
								route = new WindowTable() { IsComplete = false, DbID = routeDbID, JoinDisk = popularity};
								if (!reader.IsDBNull(2)) {
									route.RouteID = reader.GetInt64(2);
									settings.Routes.TryOpenTrace(route);
								}
								else {
									settings.Routes.LoadHost (route);
									ChangeOptions(conn, route);
								}
							}
							routes.Add(route);
						}
					}
					// Hops are read in a second pass, after the first reader is disposed, because
					// the same command is reused for the hop query.
					foreach (WindowTable route in routes) {
						if (! route.IsComplete) {
							cmd.CommandText = string.Format (MenuItemInfo.JoinDisk(23214), route.DbID);
							using (SqliteDataReader resReader = cmd.ExecuteReader()) {
								while (resReader.Read()) {
									FormatNode (resReader, hosts, route);
								}
							}
							// Marking the route complete keeps later calls from reloading its
							// hops.
							route.IsComplete = true;
						}
					}
				}
				return routes;
			});
		}

		/// <summary>
		/// Rebuilds the Hosts collection from this session's host rows and marks the row whose DbID
		/// matches the session's stored target as the target host.
		/// </summary>
		void RebuildHosts
		(
			PaneTable settings
			, Hosts hosts
			, SqliteConnection conn
		)
		{
			int targetDbID = 0;
			using (SqliteCommand cmd = conn.CreateCommand()) {
				cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(22189), DbID);
				using (SqliteDataReader reader = cmd.ExecuteReader()) {
					if (reader.Read()) {
						targetDbID = reader.GetInt32(0);
					}
				}
				cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(22321), DbID);
				using (SqliteDataReader reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						WindowList host = ExitResource(reader);
						// Hosts with a positive HostID are added under that ID. The first host
						// without one replaces the collection's empty host.
						if (host.HostID > 0) {
							hosts.AddHostWithKnownID(host);
						}
						else if (hosts.EmptyHost.DbID == 0) {
							hosts.ReplaceEmptyHost(host);
						}
						else {
							// Any further host without a HostID is folded into the existing empty
							// host. Two statements run with both DbIDs, and the in-memory empty
							// host stands in for this row from then on.
							using (SqliteCommand mergeCmd = conn.CreateCommand()) {
								mergeCmd.CommandText = string.Format(MenuItemInfo.JoinDisk(22491), hosts.EmptyHost.DbID, host.DbID);
								mergeCmd.ExecuteNonQuery();
								mergeCmd.CommandText = string.Format(MenuItemInfo.JoinDisk(22590), host.DbID);
								mergeCmd.ExecuteNonQuery();
							}
							host = hosts.EmptyHost;
						}
						if (host.DbID == targetDbID) {
							hosts.SetTargetHost(host);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads all comment rows into a list first, so the reader is closed before any update
		/// statement or transaction starts on the same connection.
		/// </summary>
		void RebuildComments
		(
			PaneTable settings
			, SqliteConnection conn
		)
		{
			using (SqliteCommand cmd = conn.CreateCommand()) {
				cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(22655), DbID);
				var comments = new List<SelectionHelper>();
				using (SqliteDataReader reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var comment = new SelectionHelper();
						comment.DbID = reader.GetInt32(0);
						comment.Date = PluginListConfigToken.UpdateFunction(reader.GetInt64(1));
						comment.Contents = reader.GetString(2);
						// Column 5 equal to 1 marks a comment deleted; NULL or any other value
						// leaves it live.
						if (!reader.IsDBNull(5) && reader.GetInt32(5) == 1) {
							comment.Deleted = true;
						}
						// UpdateNumber (column 4) is read only when the comment has a CommentID
						// (column 3).
						if (!reader.IsDBNull(3)) {
							comment.CommentID = reader.GetInt64(3);
							if (!reader.IsDBNull(4)) {
								comment.UpdateNumber = reader.GetInt64(4);
							}
						}
						comments.Add(comment);
					}
				}
				TextFileInvoker commentUpdate = null;
				SqliteTransaction tran = null;
				try {
					foreach (SelectionHelper comment in comments) {
						// A comment without a CommentID gets one from
						// settings.Comments.ReplaceControl. The returned CommentID and
						// UpdateNumber are written back to the row and copied onto the loaded
						// comment.
						if (comment.CommentID == 0) {
							SelectionHelper addedComment = settings.Comments.ReplaceControl(comment.Date, comment.Contents);
							if (commentUpdate == null) {
								// The transaction and the prepared update are created lazily, so a
								// load with no such comments opens no transaction.
								tran = conn.BeginTransaction();
								commentUpdate = new TextFileInvoker(conn);
							}
							commentUpdate.IDParam.Value = comment.DbID;
							commentUpdate.CommentIDParam.Value = comment.CommentID = addedComment.CommentID;
							commentUpdate.UpdateNumberParam.Value = comment.UpdateNumber = addedComment.UpdateNumber;
							commentUpdate.OrderStub();
						}
						settings.Comments.LoadSolution(comment);
					}
					tran?.Commit();
				}
				catch (Exception ex) {
					errorHandler?.Invoke(new Exception(MenuItemInfo.JoinDisk(22847), ex));
				}
				finally {
					tran?.Dispose();
					commentUpdate?.Dispose();
				}
			}
		}

		/// <summary>
		/// Restores MostRecentlyUsedRoute from a scalar route DbID. It prefers the in-memory route
		/// and otherwise loads it with EditToolbar. A NULL result leaves the setting unchanged.
		/// </summary>
		void QuoteAssistant
		(
			PaneTable settings
			, Hosts hosts
			, SqliteConnection conn
		)
		{
			using (SqliteCommand cmd = conn.CreateCommand()) {
				cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(22964), DbID);
				object result = cmd.ExecuteScalar();
				if (result != null && !(result is DBNull)) {
					long routeDbID = Convert.ToInt64(result);
					settings.SampleSets.MostRecentlyUsedRoute = settings.Routes.TraceByDbId(routeDbID) ?? EditToolbar(settings, hosts, routeDbID, conn);
				}
			}
		}

		/// <summary>
		/// Maps one hop row (column 0 host DbID, column 1 hop number) onto the route. Hop numbers
		/// start at 1, so a hop below 1 throws.
		/// </summary>
		void FormatNode
		(
			SqliteDataReader resReader
			, Hosts hosts
			, WindowTable route
		)
		{
			int id = resReader.GetInt32 (0);
			int hop = resReader.GetInt32 (1);
			var hopNumber = (ushort)hop;
			if (hopNumber < 1) {
				throw new Exception (string.Format (MenuItemInfo.JoinDisk(23315), hop));
			}
			route.Hosts.Set (hopNumber, hosts.GetByDbID (id));
		}

		/// <summary>
		/// Loads one route by DbID and registers it in settings.Routes. It returns null when the
		/// route has no hop rows.
		/// </summary>
		WindowTable EditToolbar
		(
			PaneTable settings
			, Hosts hosts
			, long routeDbID
			, SqliteConnection conn
		)
		{
			using (SqliteCommand cmd = conn.CreateCommand()) {
				WindowTable route = null;
				cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(23214), routeDbID);
				using (SqliteDataReader resReader = cmd.ExecuteReader()) {
					while (resReader.Read()) {
						if (route == null) {
							route = new WindowTable(){DbID = routeDbID, IsComplete = true};
						}
						FormatNode (resReader, hosts, route);
					}
				}
				// Popularity and RouteID come from a second query. The RouteID stays unchanged
				// when that column is NULL.
				if (route != null) {
					cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(23362), routeDbID);
					using (SqliteDataReader resReader = cmd.ExecuteReader()) {
						if (resReader.Read()) {
							route.JoinDisk = resReader.GetInt32(0);
							if (!resReader.IsDBNull(1)) {
								route.RouteID = resReader.GetInt64(1);
							}
						}
					}
					// A RouteID of -1 takes the same LoadHost and ChangeOptions path that
					// GenerateAction uses for a NULL RouteID; any other value is registered with
					// TryOpenTrace.
					if (route.RouteID == -1) {
						settings.Routes.LoadHost (route);
						ChangeOptions(conn, route);
					}
					else {
						settings.Routes.TryOpenTrace (route);
					}
				}
				return route;
			}
		}

		/// <summary>
		/// Finds this session's route by its RouteID, loads its hops, and registers it. It returns
		/// null when no row matches.
		/// </summary>
		public WindowTable ReplaceControl
		(
			PaneTable settings
			, Hosts hosts
			, long routeID
		)
		{
			return database.JoinDisk (conn =>
			{
				using (SqliteCommand cmd = conn.CreateCommand()) {
					WindowTable route = new WindowTable{RouteID = routeID, IsComplete = true};
					cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(84536), DbID, routeID);
					using (SqliteDataReader resReader = cmd.ExecuteReader()) {
						if (!resReader.Read()) {
							return null;
						}
						route.JoinDisk = resReader.GetInt32(0);
						route.DbID = resReader.GetInt64(1);
					}
					cmd.CommandText = string.Format(MenuItemInfo.JoinDisk(23214), route.DbID);
					using (SqliteDataReader resReader = cmd.ExecuteReader()) {
						while (resReader.Read()) {
							FormatNode (resReader, hosts, route);
						}
					}
					settings.Routes.TryOpenTrace (route);
					return route;
				}
			});
		}

		/// <summary>
		/// Returns the complete traces whose DbID lies in startDbID..endDbID. Traces already in
		/// memory are reused, and the database is queried only for the parts of the range outside
		/// them.
		/// </summary>
		public QueueSet[] OpenStore
		(
			PaneTable settings
			, Hosts hosts
			, long startDbID
			, long endDbID
			, int limit
		)
		{
			var traces = new List<QueueSet>();
			var ranges = new List<Tuple<long, long>>();

			//if there are no traces, load the whole data
			if (! settings.SampleSets.Any ()) {
				ranges.Add (Tuple.Create (startDbID, endDbID));
			}

			else {
				//start of the range before traces
				long firstLoadedDbID = settings.SampleSets.DeployBitmap.Where (trace => trace.DbID > 0).Min (trace => trace.DbID);
				if (firstLoadedDbID > startDbID) {
					ranges.Add (Tuple.Create (startDbID, firstLoadedDbID - 1));
				}
				//end of the range after traces
				long lastLoadedDbID = settings.SampleSets.DeployBitmap.Max (trace => trace.DbID);
				if (endDbID > lastLoadedDbID) {
					ranges.Add (Tuple.Create (lastLoadedDbID + 1, endDbID));
				}
			}

			traces.AddRange (settings.SampleSets.DeployBitmap.Where (trace => trace.IsComplete && trace.DbID > 0 && trace.DbID >= startDbID && trace.DbID <= endDbID));

			if (ranges.Any()) {
				database.JoinDisk (conn =>
				{
					foreach (Tuple<long, long> range in ranges) {
						using (ViewDictionary traceSelect = new ViewDictionary(conn)) {
							traceSelect.SessionParam.Value = DbID;
							traceSelect.StartDbIDParam.Value = range.Item1;
							traceSelect.EndDbIDParam.Value = range.Item2;
							traceSelect.LimitParam.Value = limit;
							using (SqliteDataReader reader = traceSelect.SelectDockingPane()) {
								traces.AddRange (CheckNetwork (conn, reader, settings, hosts));
							}
						}
					}
				});
			}

			// OrderBy is stable and in-memory traces were added first. Removing the later of two
			// equal DbIDs therefore keeps the in-memory copy.
			var traceDetails = traces.OrderBy(trace => trace.DbID).ToList ();
			for (int i = traceDetails.Count - 1; i > 0; --i) {
				if (traceDetails[i].DbID == traceDetails[i - 1].DbID) {
					traceDetails.RemoveAt (i);
				}
			}
			return traceDetails.ToArray ();
		}

		/// <summary>
		/// Loads traces around the time window through EnableServer (minimum 2, limit -1). It
		/// returns the slice from the first trace at or after startTime to the last at or before
		/// finishTime.
		/// </summary>
		public ArraySegment<QueueSet> OpenStore
		(
			PaneTable settings
			, Hosts hosts
			, DateTime startTime
			, DateTime finishTime
		)
		{
			return database.JoinDisk (conn =>
			{
				QueueSet[] traces = EnableServer (settings, hosts, startTime, finishTime, 2, -1, conn).ToArray();

				int firstIndex = -1;
				for (int i = 0; i < traces.Length; ++i) {
					if (traces [i].TraceDatime >= startTime) {
						firstIndex = i; break;
					}
				}
				int lastIndex = -1;
				for (int i = traces.Length - 1; i >= 0; --i) {
					if (traces [i].TraceDatime <= finishTime) {
						lastIndex = i; break;
					}
				}

				ArraySegment<QueueSet> queues;
				// If no trace is at or after startTime, or none is at or before finishTime, the
				// result is an empty segment.
				if (firstIndex == -1 || lastIndex == -1) {
					queues = new ArraySegment<QueueSet>(new QueueSet[0]);
				}
				else
				{
					queues = new ArraySegment<QueueSet>(traces, firstIndex, lastIndex - firstIndex + 1);
				}
				return queues;
			});
		}

		/// <summary>
		/// Turns trace rows (trace ID, route ID, time, latency blob) into QueueSets. Start-marker
		/// rows are consumed as flags rather than returned, and the very first row serves only as
		/// the interval baseline.
		/// </summary>
		public List<QueueSet> CheckNetwork
		(
			SqliteConnection conn
			, SqliteDataReader dataReader
			, PaneTable settings
			, Hosts hosts
		)
		{
			var traces =
				new List<QueueSet>();
			List<int> missingRoutes = null;
			List<int> missingTraces = null;
			QueueSet trace = null;
			bool traceStarted = false;
			var previousTraceTime = DateTime.MinValue;
			var validRoutes = new Dictionary<long, WindowTable>();
			while (dataReader.Read())
			{
				int traceID = dataReader.GetInt32(0);
				int routeID = dataReader.GetInt32(1);
				//caching lets us avoid the N+1 lookup problem
				WindowTable route;
				// validRoutes caches routes by DbID for the whole read. Routes found neither in
				// memory nor in the database are recorded, and their rows are skipped.
				if (!validRoutes.TryGetValue (routeID, out route)) {
					route = settings.Routes.TraceByDbId(routeID);
					if (route == null) {
						route = EditToolbar(settings, hosts, routeID, conn);
					}
					if (route != null) {
						validRoutes.Add (route.DbID, route);
					}
					//no existing route
					if (route == null) {
						(missingRoutes ?? (missingRoutes = new List<int>())).Add(routeID);
						(missingTraces ?? (missingTraces = new List<int>())).Add(traceID);
						continue;
					}
				}

				var traceDateTime = PluginListConfigToken.UpdateFunction(dataReader.GetInt64(2));
				// IsStartTrace carries over from the previous row when it was a marker.
				// TraceInterval is measured from the previous row's time, whether that row was a
				// marker or not.
				trace = new QueueSet(route) {
					TraceDatime = traceDateTime
					,	DbID = traceID
					,	IsStartTrace = traceStarted
					,	TraceInterval = traceDateTime.Subtract (previousTraceTime)
					,	IsComplete=true
				};
				bool isFirstTrace = previousTraceTime == DateTime.MinValue;
				previousTraceTime = traceDateTime;
				// The blob is copied byte-for-byte into floats, 4 bytes each. A 12-byte blob fills
				// latencies[0..2].
				float[] latencies = new float[route.Hosts.LastHopNumber];
				byte[] latencyBytes = (byte[])dataReader.GetValue (3);
				Buffer.BlockCopy (latencyBytes, 0, latencies, 0, latencyBytes.Length);
				//mtr trace has ended, start of a new trace
				if (latencies [0] == MenuFactory.sessionCache) {
					traceStarted = true;
					continue;
				}
				// Example: rows A (marker), B, C. A sets traceStarted and is skipped. B is
				// returned with IsStartTrace true, and C with false. If A were a normal row, it
				// would be skipped as the first row instead.
				if (isFirstTrace) {
					traceStarted = false;
					continue;
				}
				traceStarted = false;
				try {
					// The trace is added before its latencies are filled. An ArgumentException
					// while filling them leaves it in the list with whatever hops were set.
					traces.Add(trace);
					int hop = 0;
					trace.HostLatencies.EnsureCapacity((int)trace.Trace.Hosts.LastHopNumber);
					foreach (var routeHop in trace.Trace.Hosts) {
						trace.HostLatencies [routeHop.Key] = latencies [hop];
						++hop;
					}
				}
				catch (ArgumentException) {
				}
			}
			if (missingRoutes != null)
			{
				// Cleanup of rows that point at missing routes runs on a thread-pool task, so this
				// read does not wait for the deletes.
				Task.Run(() => ExtractAssembly(missingRoutes.Distinct().ToArray(), missingTraces.Distinct().ToArray()));
			}
			return traces;
		}

		/// <summary>
		/// Deletes, for each missing route, this session's rows that point at it. It reports the
		/// count and collected errors through the JoinDisk event, which is raised on the background
		/// thread only when something was deleted or failed.
		/// </summary>
		void ExtractAssembly
		(
			int[] missingRoutes
			, int[] missingTraces
		)
		{
			var errors = new List<Exception>();
			int deletedCount = 0;
			try {
				foreach (int routeID in missingRoutes)
				{
					// Skips a route whose deletion is already running on another task. The finally
					// block always frees the ID again.
					if (!this.deletingRoutes.TryAdd (routeID, null))
						continue;
					try {
						database.Allocate (conn =>
						{
							using (SqliteCommand cmd = conn.CreateCommand()) {
								cmd.CommandText = MenuItemInfo.JoinDisk(84696);
								cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(12925), DbID);
								cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(84838), routeID);
								deletedCount += cmd.ExecuteNonQuery ();
								cmd.Parameters.Clear();
							}
						});
					}
					catch (Exception ex) {
						errors.Add(ex);
					}
					finally {
						object ignored;
						this.deletingRoutes.TryRemove (routeID, out ignored);
					}
				}
			}
			catch (Exception ex) {
				errors.Add(ex);
			}

			if (deletedCount > 0 || errors.Count > 0) {
				JoinDisk?.Invoke (missingRoutes, missingTraces, deletedCount, errors.ToArray());
			}
		}

		/// <summary>
		/// Loads traces for the window unless the already-loaded span covers it and holds enough
		/// traces. Holding the settings lock serialises concurrent loads into the same settings.
		/// </summary>
		public void SaveSolution
		(
			PaneTable settings
			, Hosts hosts
			, DateTime startTime
			, DateTime finishTime
			, int minimumTraces
			, int traceLimit
		)
		{
			if (! ShowPciture) {
				return;
			}
			lock (settings) {
				DateTime loadStart = startTime;
				DateTime loadFinish = finishTime;
				// Example: loaded span 10:00–11:00 and request 09:00–10:30. The start is not after
				// 10:00, so a load is needed. The finish is capped to 10:00, so only 09:00–10:00
				// is read.
				if (InsertBuilder (settings)) {
					if (loadFinish <= settings.JoinDisk) {
						loadFinish = settings.JoinDisk;
					}
					if (loadStart > settings.RemoveAspect) {
						loadStart = settings.RemoveAspect;
					}
				}
				bool needsLoad;
				// No load is needed only when the (adjusted) start is after the earliest loaded
				// time and the finish is not after the latest.
				if (InsertBuilder (settings) && !(loadStart <= settings.JoinDisk)) {
					needsLoad = loadFinish > settings.RemoveAspect;
				}
				else {
					needsLoad = true;
				}
				if (!needsLoad) {
					// A negative index is treated as a binary-search complement. ~index - 1 is the
					// last trace at or before finishTime, and index + 1 counts the traces up to
					// it. For example, ~index = 5 gives index 4, meaning 5 traces.
					int index = settings.SampleSets.DisableDockingPane(finishTime);
					if (index < 0) {
						index = ~index - 1;
					}
					if (index + 1 < minimumTraces) {
						needsLoad = true;
					}
				}
				if (needsLoad) {
					if (settings.JoinDisk != DateTime.MaxValue) {
						if (loadFinish > settings.JoinDisk) {
							loadFinish = settings.JoinDisk;
						}
					}
					List<QueueSet> traceDetails = database.JoinDisk (conn => EnableServer (settings, hosts, loadStart, loadFinish, minimumTraces, traceLimit, conn));
					HideOptions (settings, traceDetails);
				}
			}
		}

		/// <summary>
		/// Builds a host from a row. Column 3 may be NULL, which gives a null description.
		/// UpdateNumber (column 5) is set only when present.
		/// </summary>
		WindowList ExitResource
		(
			SqliteDataReader resReader
		)
		{
			int id = resReader.GetInt32 (0);
			string addr = resReader.GetString(1);
			string dns = resReader.GetString(2);
			string description = resReader.GetValue (3) as string;
			int hostId = resReader.GetInt32(4);
			var host = new WindowList (dns, addr, description);
			if (!resReader.IsDBNull(5)) {
				host.UpdateNumber = resReader.GetInt64(5);
			}
			host.DbID = id;
			host.HostID = hostId;
			return host;
		}

		/// <summary>
		/// Fills the shared prepared host insert and stores the ID returned by ViewBookmark on the
		/// host. Callers reuse one HostInsert across many hosts.
		/// </summary>
		void SplitAspect
		(
			Seldevel.Persistence.HostInsert hostInsert
			, WindowList host
		)
		{
			hostInsert.SessionParam.Value = DbID;
			hostInsert.IPParam.Value = host.IPAddress.ToString();
			hostInsert.DNSParam.Value = host.HostName;
			hostInsert.DescriptionParam.Value = host.AliasName;
			hostInsert.HostIDParam.Value = host.HostID;
			hostInsert.UpdateNumber.Value = host.UpdateNumber;
			host.DbID = hostInsert.ViewBookmark ();
		}

		/// <summary>
		/// Inserts the route, takes its new DbID, then writes one hop row per host. The hosts must
		/// already have DbIDs, which is why every caller persists hosts before routes.
		/// </summary>
		void TestToolbar
		(
			Seldevel.Persistence.RouteInsert routeInsert
			, NetworkResolver hostInRouteInsert
			, WindowTable route
		)
		{
			routeInsert.SessionParam.Value = DbID;
			routeInsert.PopularityParam.Value = route.JoinDisk;
			routeInsert.RouteIDParam.Value = route.RouteID;
			route.DbID = routeInsert.ViewBookmark ();
			foreach (var hop in route.Hosts) {
				ushort hopNum = hop.Key;
				WindowList host = hop.Value;
				hostInRouteInsert.RouteParam.Value = route.DbID;
				hostInRouteInsert.HostParam.Value = host.DbID;
				hostInRouteInsert.HopParam.Value = (int)hopNum;
				hostInRouteInsert.OrderStub ();
			}
		}

		/// <summary>
		/// Writes the route's current popularity to the row with the route's DbID.
		/// </summary>
		void CleanFunction
		(
			ToolbarResolver routeUpdate
			, WindowTable route
		)
		{
			routeUpdate.IDParam.Value = route.DbID;
			routeUpdate.PopularityParam.Value = route.JoinDisk;
			routeUpdate.OrderStub ();
		}

		/// <summary>
		/// Saves the route's RouteID against its DbID.
		/// </summary>
		void ChangeOptions
		(
			SqliteConnection conn
			, WindowTable route
		)
		{
			using (DeviceStream routeInsert = new DeviceStream(conn)) {
				routeInsert.IDParam.Value = route.DbID;
				routeInsert.RouteIDParam.Value = route.RouteID;
				routeInsert.OrderStub();
			}
		}

		/// <summary>
		/// Writes one trace row and returns its new DbID. A start trace is preceded by a
		/// synthesized marker row whose hops all hold MenuFactory.sessionCache.
		/// </summary>
		long AllocateVector
		(
			PaneTable settings
			, SampleSetInsert traceInsert
			, SqliteCommand cmd
			, QueueSet trace
		)
		{
			if (trace.IsStartTrace) {
				var newTrace = new QueueSet(trace.Trace)
				{
					TraceDatime = trace.TraceDatime.Subtract (trace.TraceInterval)
					,TraceInterval = trace.TraceInterval
					, IsComplete = true
				};
				// Keeps the marker from being dated before the previously written trace. Example:
				// last written 10:00:05, trace at 10:00:06 with a 3 s interval. The marker would
				// fall at 10:00:03, so it moves to 10:00:05.001.
				if (lastInsertedTrace != null) {
					if (newTrace.TraceDatime < lastInsertedTrace.TraceDatime) {
						if (lastInsertedTrace.TraceDatime <= trace.TraceDatime) {
							newTrace.TraceDatime = lastInsertedTrace.TraceDatime.AddMilliseconds (1);
						}
					}
				}
				foreach (var hop in newTrace.Trace.Hosts) {
					newTrace.HostLatencies[hop.Key] = MenuFactory.sessionCache;
				}
				AllocateVector(settings, traceInsert, cmd, newTrace);
			}

			traceInsert.SessionParam.Value = DbID;
			JoinFile (trace.Trace, MenuItemInfo.JoinDisk(23485));
			traceInsert.RouteParam.Value = trace.Trace.DbID;
			traceInsert.DateTimeParam.Value = PluginListConfigToken.SelectDockingPane(trace.TraceDatime);
			// Latencies are stored as their raw float bytes, 4 per hop: 3 hops make a 12-byte
			// blob, the layout CheckNetwork reads back.
			int hopCount = trace.HostLatencies.Count;
			var latenciesBytes = new byte[hopCount * sizeof (float)];
			Buffer.BlockCopy (trace.HostLatencies.Values.ToArray(), 0, latenciesBytes, 0, hopCount * sizeof (float));
			traceInsert.LatenciesParam.Value = latenciesBytes;
			trace.DbID = traceInsert.ViewBookmark ();
			lastInsertedTrace = trace;
			return trace.DbID;
		}

		/// <summary>
		/// Throws when the route has no DbID yet. The message includes the given context,
		/// IsComplete and RouteID. It is called before writing any row that refers to the route.
		/// </summary>
		void JoinFile
		(
			WindowTable route
			, string context
		)
		{
			if (route.DbID == 0) {
				throw new Exception(string.Format(MenuItemInfo.JoinDisk(23526)
					, context
					, route.IsComplete
					, route.RouteID));
			}
		}

		/// <summary>
		/// Saves every unsaved host, route, complete trace and comment in one transaction,
		/// reporting progress through dataProgInfo. It creates the session row first if needed.
		/// </summary>
		public void UpdateOptions
		(
			PaneTable settings
			, Hosts hosts
			, ProgressInfo dataProgInfo
		)
		{
			NoEntitiesInserted = false;
			OpenStub (settings, hosts);
			// Total work is the item count across all four groups. Each item adds 1, and the UI is
			// updated only when the fraction grows by at least 1%. With a total of 500, that is
			// about every 5 items.
			float total = 0f;
			total += hosts.Count;
			total += settings.Routes.OpenTraces.Count;
			total += settings.SampleSets.Count;
			total += settings.Comments.UpdateOptions;
			float progress = 0f;
			float prevProgress = 0f;
			database.Allocate (conn =>
			{
				using (SqliteTransaction tran = conn.BeginTransaction()) {
					using (SqliteCommand cmd = conn.CreateCommand())
					using (HostInsert hostInsert = new HostInsert(conn)) {
						var hostsCopy = hosts.GetHostsCopy ();
						foreach (WindowList host in hostsCopy) {
							if (host.DbID == 0) {
								SplitAspect(hostInsert, host);
							}
							// On cancellation, whatever was written so far is committed and the
							// lambda returns; streamService.HideOptions still runs afterwards.
							if (dataProgInfo?.CancelTokenSource.IsCancellationRequested == true) {
								try { tran?.Commit (); } catch { }
								return;
							}
							progress += 1f;
							//if there hasn't been progress, don't spam the ui with updates
							if (progress/total - prevProgress >= 0.01f) {
								prevProgress = (progress / total);
								dataProgInfo?.UpdateProgress (prevProgress * 100f, "");
							}
						}
					}
					// Routes are saved after hosts and before traces, because hop rows need host
					// DbIDs and trace rows need route DbIDs.
					using (SqliteCommand cmd = conn.CreateCommand())
					using (RouteInsert routeInsert = new RouteInsert(conn))
					using (NetworkResolver hopInsert = new NetworkResolver(conn)) {
						foreach (WindowTable route in settings.Routes.OpenTraces) {
							if (route.DbID == 0) {
								TestToolbar(routeInsert, hopInsert, route);
							}
							if (dataProgInfo?.CancelTokenSource.IsCancellationRequested == true) {
								try { tran?.Commit (); } catch { }
								return;
							}
							progress += 1f;
							//if there hasn't been progress, don't spam the ui with updates
							if (progress/total - prevProgress >= 0.01f) {
								prevProgress = (progress / total);
								dataProgInfo?.UpdateProgress (prevProgress * 100f, "");
							}
						}
					}
					using (SqliteCommand cmd = conn.CreateCommand())
					using (SampleSetInsert traceInsert = new SampleSetInsert(conn)) {
						//insert the trace headers for the session
						foreach (QueueSet trace in settings.SampleSets.DeployBitmap) {
							if (trace.IsComplete) {
								if (trace.DbID == 0) {
									AllocateVector(settings, traceInsert, cmd, trace);
								}
							}
							if (dataProgInfo?.CancelTokenSource.IsCancellationRequested == true) {
								try { tran?.Commit (); } catch { }
								return;
							}
							progress += 1f;
							//if there hasn't been progress, don't spam the ui with updates
							if (progress/total - prevProgress >= 0.01f) {
								prevProgress = (progress / total);
								dataProgInfo?.UpdateProgress (prevProgress * 100f, "");
							}
						}
					}
					using (SqliteCommand cmd = conn.CreateCommand())
					using (CommentInsert commentInsert = new CommentInsert(conn)) {
						foreach (SelectionHelper comment in settings.Comments.SelectDockingPane()) {
							if (comment.DbID == 0) {
								commentInsert.DateParam.Value = PluginListConfigToken.SelectDockingPane (comment.Date);
								commentInsert.SessionIDParam.Value = DbID;
								commentInsert.ContentsParam.Value = comment.Contents;
								commentInsert.UpdateNumberParam.Value = comment.UpdateNumber;
								commentInsert.CommentIDParam.Value = comment.CommentID;
								comment.DbID = commentInsert.ViewBookmark ();
							}
							if (dataProgInfo?.CancelTokenSource.IsCancellationRequested == true) {
								try { tran?.Commit (); } catch { }
								return;
							}
							progress += 1f;
							//if there hasn't been progress, don't spam the ui with updates
							if (progress/total - prevProgress >= 0.01f) {
								prevProgress = (progress / total);
								dataProgInfo?.UpdateProgress (prevProgress * 100f, "");
							}
						}
					}
					tran?.Commit ();
				}
			});
			streamService.HideOptions ();
		}

		/// <summary>
		/// Saves one comment. An existing row (DbID &gt; 0) is updated, including the Deleted flag
		/// as 1 or 0. Otherwise a row is inserted and its new DbID stored on the comment. It does
		/// nothing for an unpersisted session.
		/// </summary>
		public void ClearMenuItem
		(
			SelectionHelper dataComment
		)
		{
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				return;
			}
			database.Allocate (conn =>
			{
				if (dataComment.DbID > 0) {
					using (FileDesigner commentUpdate = new FileDesigner(conn)) {
						commentUpdate.IDParam.Value = dataComment.DbID;
						commentUpdate.ContentsParam.Value = dataComment.Contents;
						commentUpdate.CommentIDParam.Value = dataComment.CommentID;
						commentUpdate.UpdateNumberParam.Value = dataComment.UpdateNumber;
						commentUpdate.DeletedParam.Value = dataComment.Deleted ? 1 : 0;
						commentUpdate.OrderStub();
					}
				}
				else {
					using (CommentInsert commentInsert = new CommentInsert(conn)) {
						commentInsert.DateParam.Value = PluginListConfigToken.SelectDockingPane (dataComment.Date);
						commentInsert.SessionIDParam.Value = DbID;
						commentInsert.ContentsParam.Value = dataComment.Contents;
						commentInsert.CommentIDParam.Value = dataComment.CommentID;
						commentInsert.UpdateNumberParam.Value = dataComment.UpdateNumber;
						dataComment.DbID = commentInsert.ViewBookmark ();
					}
				}
			});
		}

		/// <summary>
		/// Runs one statement keyed by the trace's DbID. Unlike ClearMenuItem, it throws when the
		/// session has no row.
		/// </summary>
		public void DeleteCommand
		(
			int traceDbID
		)
		{
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				throw new SessionHasNotBeenPersistedException(MenuItemInfo.JoinDisk(23694));
			}
			database.Allocate (conn =>
			{
				using (SqliteCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = MenuItemInfo.JoinDisk(84859);
					cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(10244), traceDbID);
					cmd.ExecuteNonQuery ();
					cmd.Parameters.Clear();
				}
			});
		}

		/// <summary>
		/// Runs a statement over this session's rows between startTime and finishTime. If it
		/// affected any rows, it reads the trace row found relative to finishTime and writes a
		/// start marker 2.5 s before that trace, unless that row is already a marker.
		/// </summary>
		public void JoinToolbox
		(
			PaneTable settings
			, Hosts hosts
			, DateTime startTime
			, DateTime finishTime
		)
		{
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				throw new SessionHasNotBeenPersistedException(MenuItemInfo.JoinDisk(23721));
			}
			database.Allocate (conn =>
			{
				int affected = 0;
				using (SqliteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = MenuItemInfo.JoinDisk(84930);
					cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(12925), DbID);
					cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(15753), PluginListConfigToken.SelectDockingPane(startTime));
					cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(15774), PluginListConfigToken.SelectDockingPane(finishTime));
					affected = cmd.ExecuteNonQuery ();
					cmd.Parameters.Clear();
				}
				// With no affected rows, or no row found at 1311, nothing more is written.
				if (affected > 0) {
					WindowTable route = null;
					DateTime lastTraceTime;
					using (SqliteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = MenuItemInfo.JoinDisk(85116);
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(12925), DbID);
						cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(85376), PluginListConfigToken.SelectDockingPane(finishTime));
						using (SqliteDataReader resReader = cmd.ExecuteReader()) {
							if (!resReader.Read()) {
								return;
							}
							int id = resReader.GetInt32(0);
							lastTraceTime = PluginListConfigToken.UpdateFunction (resReader.GetInt64(1));
							long routeDbID = resReader.GetInt64(3);
							WindowTable existingRoute = settings.Routes.TraceByDbId (routeDbID);
							if (existingRoute != null) {
								route = existingRoute;
								JoinFile (route, MenuItemInfo.JoinDisk(85395));
							}
							else {
								WindowTable loadedRoute = EditToolbar(settings, hosts, routeDbID, conn);
								if (loadedRoute == null) {
									throw new Exception(string.Format(MenuItemInfo.JoinDisk(85432), routeDbID));
								}
								JoinFile (loadedRoute, MenuItemInfo.JoinDisk(85543));
								route = loadedRoute;
							}
							// A route without hops cannot size the latency array, so it is treated
							// as an error.
							if (route == null || route.Hosts.LastHopNumber == 0) {
								throw new Exception(MenuItemInfo.JoinDisk(85580));
							}
							JoinFile (route, MenuItemInfo.JoinDisk(85691));
							float[] latencies = new float[route.Hosts.LastHopNumber];
							byte[] latencyBytes = (byte[])resReader.GetValue (2);
							Buffer.BlockCopy (latencyBytes, 0, latencies, 0, latencyBytes.Length);
							if (latencies [0] == MenuFactory.sessionCache) {
								//ignore mtr trace start
								return;
							}
						}
					}

					//when we loaded traces, we explictly said not to include the trace start
					//when a session finished and the ui gets notified, we need the trace start too so we can render it properly, so we construct it

					var traceStartTime = lastTraceTime.Subtract (TimeSpan.FromSeconds(2.5));
					var traceStart = new QueueSet(route) { TraceDatime = traceStartTime };
					foreach (var hop in traceStart.Trace.Hosts) { traceStart.HostLatencies[hop.Key] = MenuFactory.sessionCache; }
					using (SampleSetInsert traceInsert = new SampleSetInsert(conn)) {
						traceInsert.SessionParam.Value = DbID;
						JoinFile (route, MenuItemInfo.JoinDisk(85728));
						traceInsert.RouteParam.Value = route.DbID;
						traceInsert.DateTimeParam.Value = PluginListConfigToken.SelectDockingPane (traceStartTime);
						int hopCount = traceStart.HostLatencies.Count;
						var latenciesBytes = new byte[hopCount * sizeof (float)];
						Buffer.BlockCopy (traceStart.HostLatencies.Values.ToArray(), 0, latenciesBytes, 0, hopCount * sizeof (float));
						traceInsert.LatenciesParam.Value = latenciesBytes;
						traceStart.DbID = traceInsert.ViewBookmark ();
					}
				}
			});
		}

		/// <summary>
		/// Persists a route's unsaved hop hosts and then inserts the route or updates its
		/// popularity. The work is handed to streamService together with this instance and whether
		/// OpenStub just created the session.
		/// </summary>
		public void CleanXmlFile
		(
			WindowTable route
			, PaneTable settings
			, Hosts hosts
		)
		{
			if (! ShowPciture) {
				return;
			}
			bool created = OpenStub (settings, hosts);
			streamService.SelectDockingPane (
				new MenuItemManager (conn =>
				{
					using (SqliteCommand cmd = conn.CreateCommand())
					using (HostInsert hostInsert = new HostInsert(conn)) {
						foreach (var hop in route.Hosts) {
							if (hop.Value.DbID == 0) {
								SplitAspect(hostInsert, hop.Value);
							}
						}
					}
					if (route.DbID == 0) {
						using (RouteInsert routeInsert = new RouteInsert(conn))
						using (NetworkResolver hostInRouteInsert = new NetworkResolver(conn)) {
							TestToolbar(routeInsert, hostInRouteInsert, route);
						}
					}
					else {
						using (ToolbarResolver routeUpdate = new ToolbarResolver(conn)) {
							CleanFunction(routeUpdate, route);
						}
					}
				}), this, created);
		}

		/// <summary>
		/// Write order is hosts, then route, then trace, because each row refers to the previous
		/// one's DbID. The Allocate event fires even when nothing new was written.
		/// </summary>
		void OpenOutline
		(
			SqliteConnection conn
			, QueueSet trace
			, PaneTable settings
			, Hosts hosts
		)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				using (HostInsert hostInsert = new HostInsert(conn)) {
					foreach (var hop in trace.Trace.Hosts) {
						if (hop.Value.DbID == 0) {
							SplitAspect(hostInsert, hop.Value);
						}
					}
				}
				if (trace.Trace.DbID == 0) {
					using (RouteInsert routeInsert = new RouteInsert(conn))
					using (NetworkResolver hopInsert = new NetworkResolver(conn)) {
						TestToolbar(routeInsert, hopInsert, trace.Trace);
					}
				}
				else {
					using (ToolbarResolver routeUpdate = new ToolbarResolver(conn)) {
						CleanFunction(routeUpdate, trace.Trace);
					}
				}
				if (trace.DbID == 0) {
					using (SampleSetInsert traceInsert = new SampleSetInsert(conn)) {
						AllocateVector(settings, traceInsert, cmd, trace);
					}
				}
				Allocate?.Invoke (trace);
			}
		}

		/// <summary>
		/// Like ReplaceVector, but also stores lastHubTraceID on the session row in the same queued
		/// callback.
		/// </summary>
		public void IncreaseConfig
		(
			QueueSet trace
			, PaneTable settings
			, Hosts hosts
			, long lastHubTraceID
		)
		{
			if (! ShowPciture) {
				return;
			}
			bool created = OpenStub (settings, hosts);
			streamService.SelectDockingPane (
				new MenuItemManager (conn =>
				{
					OpenOutline (conn, trace, settings,	hosts
					);
					using (PageScope traceUpdate = new PageScope(conn)) {
						traceUpdate.IDParam.Value = DbID;
						traceUpdate.LastHubSampleSetIDParam.Value = lastHubTraceID;
						traceUpdate.OrderStub();
					}
				}), this, created);
		}

		/// <summary>
		/// Persists one trace with its route and hosts through streamService, creating the session
		/// first if needed.
		/// </summary>
		public void ReplaceVector
		(
			QueueSet trace
			, PaneTable settings
			, Hosts hosts
		)
		{
			if (! ShowPciture) {
				return;
			}
			bool created = OpenStub (settings, hosts);
			streamService.SelectDockingPane (
				new MenuItemManager (conn =>
				{
					OpenOutline(conn, trace, settings,
						hosts);
				}), this, created);
		}

		/// <summary>
		/// Rewrites a stored host's fields by its DbID and throws when the session has no row.
		/// </summary>
		public void AllocateImage
		(
			WindowList host
		)
		{
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				throw new SessionHasNotBeenPersistedException(MenuItemInfo.JoinDisk(23756));
			}
			database.Allocate (conn =>
			{
				using (OptionsLoader hostUpdate = new OptionsLoader(conn)) {
					hostUpdate.IDParam.Value = host.DbID;
					hostUpdate.IPParam.Value = host.IPAddress.ToString();
					hostUpdate.DNSParam.Value = host.HostName;
					hostUpdate.DescriptionParam.Value = host.AliasName;
					hostUpdate.HostIDParam.Value = host.HostID;
					hostUpdate.UpdateNumber.Value = host.UpdateNumber;
					hostUpdate.OrderStub ();
				}
			});
		}

		/// <summary>
		/// Clean up all traces of this session
		/// </summary>
		public void InsertEmulator()
		{
			// DbID returns to 0, so OrderStub becomes false and a later OpenStub would create a
			// fresh session row.
			streamService.CleanAssistant (DbID);
			DbID = 0;
		}

		public void SaveSelection
		(
			SessionPersistenceMode dataMode
		)
		{
			// The mode is set in memory first, so an unpersisted session still picks it up when
			// OpenStub later writes it.
			PersistenceMode = dataMode;
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				return;
			}
			database.Allocate (DetachStore);
		}

		public void PrintOutline
		(
			DynamicDnsMode dataDnsMode
		)
		{
			// As in SaveSelection, the value is kept in memory even when nothing is written.
			DynamicDnsMode = dataDnsMode;
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				return;
			}
			database.Allocate (SortAspect);
		}

		/// <summary>
		/// Saves the target host if it has no DbID yet, then links its DbID to the session row.
		/// </summary>
		public void CleanStub
		(
			Hosts hosts
		)
		{
			if (! ShowPciture) {
				return;
			}
			if (!OrderStub) {
				return;
			}
			database.Allocate (conn =>
			{
				if (hosts.TargetHost.DbID == 0) {
					using (HostInsert hostInsert = new HostInsert(conn)) {
						SplitAspect(hostInsert, hosts.TargetHost);
					}
				}
				using (SqliteCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = MenuItemInfo.JoinDisk(85765);
					cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(85892), hosts.TargetHost.DbID);
					cmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
					cmd.ExecuteNonQuery ();
					cmd.Parameters.Clear();
				}
			});
		}

		/// <summary>
		/// Finds the route for a trace at the given time. It returns the in-memory route when one
		/// exists and otherwise loads it with EditToolbar; it returns null when ShowPciture is
		/// false or no row matches.
		/// </summary>
		public WindowTable DisconnectComponent
		(
			PaneTable settings
			, Hosts hosts
			, DateTime timestamp
		)
		{
			if (! ShowPciture) {
				return null;
			}
			return database.JoinDisk (conn =>
			{
				using (ReferenceType timestampCmd = new ReferenceType(conn)) {
					timestampCmd.SessionParam.Value = DbID;
					timestampCmd.Timestamp.Value = PluginListConfigToken.SelectDockingPane (timestamp);
					object result = timestampCmd.UpdateFunction();
					if (result == null) {
						return null;
					}
					var routeDbID = Convert.ToInt32(result);
					var route = settings.Routes.TraceByDbId (routeDbID);
					if (route != null) {
						return route;
					}
					return EditToolbar(settings, hosts, routeDbID, conn);
				}
			});
		}

		/// <summary>
		/// Writes the in-memory PersistenceMode to the session row; SaveSelection passes it to
		/// database.Allocate.
		/// </summary>
		void DetachStore
		(
			SqliteConnection conn
		)
		{
			using (SqliteCommand updateCmd = conn.CreateCommand()) {
				updateCmd.CommandText = MenuItemInfo.JoinDisk(23777);
				updateCmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23921), (int)PersistenceMode);
				updateCmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
				updateCmd.ExecuteNonQuery ();
				updateCmd.Parameters.Clear();
			}
		}

		/// <summary>
		/// Writes the in-memory DynamicDnsMode to the session row; PrintOutline passes it to
		/// database.Allocate.
		/// </summary>
		void SortAspect
		(
			SqliteConnection conn
		)
		{
			using (SqliteCommand updateCmd = conn.CreateCommand()) {
				updateCmd.CommandText = MenuItemInfo.JoinDisk(23965);
				updateCmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(24105), (int)DynamicDnsMode);
				updateCmd.Parameters.AddWithValue(MenuItemInfo.JoinDisk(23954), DbID);
				updateCmd.ExecuteNonQuery ();
				updateCmd.Parameters.Clear();
			}
		}
	}
}
