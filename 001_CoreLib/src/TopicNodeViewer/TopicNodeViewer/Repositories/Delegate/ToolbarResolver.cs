using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public class ToolbarResolver(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter IDParam
        {
            get;
            set;
        }

        public SqliteParameter PopularityParam { get; set; }

        protected override string JoinDisk => "UPDATE Hosts SET TotalVisitedCount = TotalVisitedCount + 1, LastVisitedDate = datetime('now') WHERE ID = @ID";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@ID", DbType.Int32);
            PopularityParam = this.Allocate("@Status", DbType.Int32);
        }
    }
}
