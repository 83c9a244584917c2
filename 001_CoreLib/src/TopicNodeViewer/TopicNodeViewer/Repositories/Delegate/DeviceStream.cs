using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class DeviceStream(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter IDParam
        {
            get;
            set;
        }

        public SqliteParameter RouteIDParam { get; set; }

        protected override string JoinDisk => "INSERT INTO HostHop (EventTime, HostHopID, FromRouteHostID, ToRouteHostID, EventTypeID, Hops, Latency) VALUES(datetime('now'), @HostHopID, @FromRouteHostID, @ToRouteHostID, @EventTypeID, @Hops, @Latency)";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@RouteID", DbType.Int32);
            RouteIDParam = this.Allocate("@RouteHostID", DbType.Int32);
        }
    }
}
