using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal class ResourceSerializer(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter SessionParam
        {
            get;
            set;
        }

        public SqliteParameter RouteIDParam { get; set; }

        protected override string JoinDisk => @"SELECT Routes.ID, Routes.TotalVisitedCount, Routes.LastVisitedDate, FromHost.DNS AS FromHostDNS, ToHost.DNS AS ToHostDNS, Routes.Hops, Routes.Latency,

                FROM Routes
                INNER JOIN Hosts AS FromHost ON Routes.FromHost = FromHost.Id
                INNER Hosts AS ToHost on Routes.ToHost = ToHost.Id

                WHERE Routes.ID = @RouteID";
    }
}
