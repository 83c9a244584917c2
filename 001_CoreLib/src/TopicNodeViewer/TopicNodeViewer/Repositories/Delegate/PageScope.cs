using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public class PageScope(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter IDParam
        {
            get;
            set;
        }

        public SqliteParameter LastHubSampleSetIDParam { get; set; }

        protected override string JoinDisk => "INSERT INTO Routes (RouteID, LastHubSampleSetID) VALUES (@RouteID, @LastHubSampleSetID)";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@RouteID", DbType.Int64);
            LastHubSampleSetIDParam = this.Allocate("@LastHubSampleSetID", DbType.Int64);
        }
    }
}
