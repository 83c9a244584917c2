/*
 * Wraps a parameterized INSERT that adds one Routes row with Session, Popularity and RouteID.
 * Unlike the other statement wrappers here, it derives from ViewSet. RemoveAspect creates the
 * three parameters, RouteID as Int64 and the others as Int32.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using CoreLib;
namespace Seldevel.Persistence
{
    public class RouteInsert(SqliteConnection connection) : ViewSet(connection)
    {
        public SqliteParameter SessionParam
        {
            get;
            set;
        }

        public SqliteParameter PopularityParam { get; set; }
        public SqliteParameter RouteIDParam { get; set; }

        protected override string JoinDisk => "INSERT INTO Routes (Session, Popularity, RouteID) VALUES (@Session, @Popularity, @RouteID)";

        protected override void RemoveAspect()
        {
            SessionParam = this.Allocate("@Session", DbType.Int32);
            PopularityParam = this.Allocate("@Popularity", DbType.Int32);
            RouteIDParam = this.Allocate("@RouteID", DbType.Int64);
        }
    }
}
