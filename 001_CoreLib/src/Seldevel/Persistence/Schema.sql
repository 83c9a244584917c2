-- SQLite schema of the server database (Microsoft.Data.Sqlite).
-- Written from the queries of csharp/Server/Models/DiskCollection.cs, app/server/Wpf/Services/Database/Tables/**,
-- TopicNodeViewer/** (session data), Core/NYHLIPIX/MUTAFORMAT/PathResolver.cs (squads, summaries),
-- DbStuff/ImageSettings.cs (aggregates) and Core/Storage/StorageLocationEvents.cs (alerts).
-- Times are INTEGER ticks (Utils.PluginListConfigToken). Columns that refer to another table's ID carry
-- that table's name without "ID" (Session, Route, Host, TargetHost) unless the code names them otherwise.

-- Session data

-- TargetDescription holds the target as entered (DiskCollection.OriginalTarget); TargetHost = Hosts.ID.
CREATE TABLE IF NOT EXISTS Sessions (
	ID INTEGER PRIMARY KEY,
	SessionID TEXT,
	CollectorMode INTEGER DEFAULT 0,
	PersistenceMode INTEGER,
	DynamicDnsMode INTEGER DEFAULT 0,
	TargetDescription TEXT,
	TargetHost INTEGER,
	MagnetoID TEXT,
	SentinelID TEXT,
	HubSentinelID INTEGER,
	HubSessionID INTEGER,
	LastHubSampleSetID INTEGER,
	AdHocLoadCycles INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Hosts (
	ID INTEGER PRIMARY KEY,
	Session INTEGER,
	IP TEXT,
	DNS TEXT,
	Description TEXT,
	HostID INTEGER,
	UpdateNumber INTEGER
);

-- RouteID is the hub's id of the route (NULL or -1 while it has none).
CREATE TABLE IF NOT EXISTS Routes (
	ID INTEGER PRIMARY KEY,
	Session INTEGER,
	Popularity INTEGER,
	RouteID INTEGER
);

-- The hops of a route: Host = Hosts.ID at hop number Hop (1-based).
CREATE TABLE IF NOT EXISTS RouteHosts (
	Route INTEGER,
	Host INTEGER,
	Hop INTEGER
);

-- Latencies: one float32 per hop of the route.
CREATE TABLE IF NOT EXISTS SampleSets (
	ID INTEGER PRIMARY KEY,
	Session INTEGER,
	Route INTEGER,
	DateTime INTEGER,
	Latencies BLOB
);

-- SessionID = Sessions.ID (the session's database id, not its GUID).
CREATE TABLE IF NOT EXISTS Comments (
	ID INTEGER PRIMARY KEY,
	SessionID INTEGER,
	Date INTEGER,
	Contents TEXT,
	CommentID INTEGER,
	UpdateNumber INTEGER,
	Deleted INTEGER DEFAULT 0
);

-- Squads and summaries

CREATE TABLE IF NOT EXISTS squad (
	id INTEGER PRIMARY KEY,
	guid TEXT,
	createdTimestamp INTEGER,
	description TEXT
);

CREATE TABLE IF NOT EXISTS squadSession (
	id INTEGER PRIMARY KEY,
	squadDbID INTEGER,
	sessionId TEXT,
	configId TEXT,
	traceInterval INTEGER,
	runningState INTEGER
);

CREATE TABLE IF NOT EXISTS squadSessionEntry (
	id INTEGER PRIMARY KEY,
	squadSessionDbID INTEGER
);

CREATE TABLE IF NOT EXISTS squadRoute (
	id INTEGER PRIMARY KEY,
	squadDBID INTEGER
);

CREATE TABLE IF NOT EXISTS squadRouteEntry (
	id INTEGER PRIMARY KEY,
	squadRouteDbID INTEGER
);

CREATE TABLE IF NOT EXISTS squadSummary (
	id INTEGER PRIMARY KEY,
	guid TEXT,
	squadDBID INTEGER,
	description TEXT,
	isAllTargets INTEGER
);

-- netHostId = the host's HostID within the session sessionId.
CREATE TABLE IF NOT EXISTS squadSummaryEntry (
	id INTEGER PRIMARY KEY,
	summaryDBID INTEGER,
	squadDBID INTEGER,
	sessionId TEXT,
	netHostId INTEGER
);

-- Aggregates (SessionDbID = Sessions.ID, HostDbID = Hosts.ID)

CREATE TABLE IF NOT EXISTS IPMetrics (
	SessionDbID INTEGER,
	HostDbID INTEGER,
	LatencyAverage REAL,
	LatencyMinimum REAL,
	LatencyMaximum REAL,
	SentCount INTEGER,
	LostCount INTEGER,
	Jitter REAL,
	HasStartStop INTEGER,
	HasNonParticipating INTEGER,
	Timestamp INTEGER
);

-- The same buckets per hop number (TTL) of the target's route.
CREATE TABLE IF NOT EXISTS TTLMetrics (
	SessionDbID INTEGER,
	TTL INTEGER,
	LatencyAverage REAL,
	LatencyMinimum REAL,
	LatencyMaximum REAL,
	SentCount INTEGER,
	LostCount INTEGER,
	Jitter REAL,
	HasStartStop INTEGER,
	HasNonParticipating INTEGER,
	Timestamp INTEGER
);

-- One row per session: the bucket layout of its aggregates (CoreLib.QueueDictionary); times in ticks.
CREATE TABLE IF NOT EXISTS IPPlotSettings (
	SessionDbID INTEGER PRIMARY KEY,
	BucketSize INTEGER,
	AggregationStart INTEGER,
	AggregationEnd INTEGER
);

-- Alerts

CREATE TABLE IF NOT EXISTS AlertBindingHostMask (
	ID INTEGER PRIMARY KEY,
	AlertID INTEGER,
	IPMask TEXT
);

-- SessionID = the session's GUID; HostID = the host's HostID within it.
CREATE TABLE IF NOT EXISTS AlertBindingSessionHost (
	ID INTEGER PRIMARY KEY,
	AlertID INTEGER,
	SessionID TEXT,
	HostID INTEGER
);

-- ActionIDs: AlertActions.ID values separated by ",".
CREATE TABLE IF NOT EXISTS Alerts (
	ID INTEGER PRIMARY KEY AUTOINCREMENT,
	Name TEXT,
	ConditionID INTEGER,
	ActionIDs TEXT
);

-- ConfigData: JSON. StateTrigger: ConditionStateTrigger value (1 = WhenAlertConditionsStart).
CREATE TABLE IF NOT EXISTS AlertActions (
	ID INTEGER PRIMARY KEY,
	Name TEXT,
	ConfigData TEXT,
	ActionType TEXT,
	StateTrigger INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS AlertConditions (
	ID INTEGER PRIMARY KEY,
	Name TEXT,
	ConfigData TEXT,
	ConditionType TEXT
);

CREATE TABLE IF NOT EXISTS AlertLog (
	ID INTEGER PRIMARY KEY,
	AlertID INTEGER,
	ActionID INTEGER,
	ActionType TEXT,
	ConditionID INTEGER,
	SessionID TEXT,
	HostID INTEGER,
	Timestamp INTEGER,
	ConditionState INTEGER,
	ActionDesc TEXT
);
