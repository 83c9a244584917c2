/*
 * Wraps a parameterized UPDATE that sets the RouteID column of one Routes row, chosen by ID.
 * RemoveAspect creates both Int32 parameters and keeps them in properties for callers to fill.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class DeviceStream(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter IDParam
        {
            get;
            set;
        }

        public SqliteParameter RouteIDParam { get; set; }

        protected override string JoinDisk => "UPDATE Routes SET RouteID = @RouteID WHERE ID = @ID";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@ID", DbType.Int32);
            RouteIDParam = this.Allocate("@RouteID", DbType.Int32);
        }
    }
}
