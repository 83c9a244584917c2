/*
 * Wraps a parameterized UPDATE that stores a LastHubSampleSetID on one Sessions row, chosen by ID.
 * RemoveAspect creates both parameters as Int64 and exposes them as properties.
 */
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

        protected override string JoinDisk => "UPDATE Sessions SET LastHubSampleSetID = @LastHubSampleSetID WHERE ID = @ID";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@ID", DbType.Int64);
            LastHubSampleSetIDParam = this.Allocate("@LastHubSampleSetID", DbType.Int64);
        }
    }
}
