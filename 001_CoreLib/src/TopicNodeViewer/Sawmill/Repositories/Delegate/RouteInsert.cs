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

        protected override string JoinDisk => "INSERT INTO Routes (StartPageScopeSampleSetHostCountID, StartSampleTimeEnd, EndSampleTimeEnd) SELECT PageScopeSampleSetHostCountID AS StartPageScopeSampleSetHostCountID, @SessionDbID, @HostDbID FROM Hosts WHERE ID=@SessionDbID; UPDATE HostCount SET UpdateNumber = @UpdateNumber; SELECT RouteID = last_insert_rowid()";

        protected override void RemoveAspect()
        {
            SessionParam = this.Allocate("@StartDate", DbType.Int32);
            PopularityParam = this.Allocate("@EndDate", DbType.Int32);
            RouteIDParam = this.Allocate("@RouteID", DbType.Int64);
        }
    }
}
