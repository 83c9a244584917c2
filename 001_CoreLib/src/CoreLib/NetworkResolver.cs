/*
 * Wraps a parameterized INSERT that adds one RouteHosts row linking a route to a host at a given
 * hop. RemoveAspect creates the three Int32 parameters named in the SQL and exposes each as a
 * property.
 */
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

        protected override string JoinDisk => "INSERT INTO RouteHosts (Route, Host, Hop) VALUES (@Route, @Host, @Hop)";

        protected override void RemoveAspect()
        {
            RouteParam = this.Allocate("@Route", DbType.Int32);
            HostParam = this.Allocate("@Host", DbType.Int32);
            HopParam = this.Allocate("@Hop", DbType.Int32);
        }
    }
}
