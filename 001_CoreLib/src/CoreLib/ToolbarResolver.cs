/*
 * Wraps a parameterized UPDATE that sets the Popularity column of one Routes row, chosen by ID.
 * RemoveAspect creates both Int32 parameters and keeps them in properties for callers to set.
 */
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

        protected override string JoinDisk => "UPDATE Routes SET Popularity = @Popularity WHERE ID = @ID";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@ID", DbType.Int32);
            PopularityParam = this.Allocate("@Popularity", DbType.Int32);
        }
    }
}
