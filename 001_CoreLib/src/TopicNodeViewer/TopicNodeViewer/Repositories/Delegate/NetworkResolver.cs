using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class NetworkResolver(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter RouteParam
        {
            get;
            set;
        }

        public SqliteParameter HostParam { get; set; }
        public SqliteParameter HopParam { get; set; }

        protected override string JoinDisk => @"SELECT ID, TotalVisitedCount, LastVisitedDate, FromHost, ToHost, Hops, Latency FROM Routes
WHERE ID = @RouteID";

        protected override void RemoveAspect()
        {
            RouteParam = this.Allocate("@RouteID", DbType.Int32);
            HostParam = this.Allocate("@RouteHostID", DbType.Int32);
            HopParam = this.Allocate("@RouteHopID", DbType.Int32);
        }
    }
}
