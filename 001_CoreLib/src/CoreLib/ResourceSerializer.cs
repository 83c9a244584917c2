/*
 * Wraps a parameterized SELECT that returns ID, Popularity and RouteID of Routes rows matching
 * both a session and a RouteID. RemoveAspect creates the two filter parameters, Session as Int32
 * and RouteID as Int64.
 */
using Microsoft.Data.Sqlite;
using System.Data;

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

        protected override string JoinDisk => "SELECT ID, Popularity, RouteID FROM Routes WHERE Session = @Session AND RouteID = @RouteID";

        protected override void RemoveAspect()
        {
            SessionParam = this.Allocate("@Session", DbType.Int32);
            RouteIDParam = this.Allocate("@RouteID", DbType.Int64);
        }
    }
}
