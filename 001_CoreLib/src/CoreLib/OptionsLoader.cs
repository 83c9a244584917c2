/*
 * Wraps a parameterized UPDATE that rewrites the IP, DNS, Description, HostID and UpdateNumber
 * columns of one Hosts row, chosen by ID. RemoveAspect creates one parameter per placeholder and
 * stores each in a property for callers to set.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public class OptionsLoader(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter IDParam
        {
            get;
            set;
        }

        public SqliteParameter IPParam { get; set; }
        public SqliteParameter DNSParam { get; set; }
        public SqliteParameter DescriptionParam { get; set; }
        public SqliteParameter HostIDParam { get; set; }

        public SqliteParameter UpdateNumber { get; set;  }

        protected override string JoinDisk => "UPDATE Hosts SET IP = @IP, DNS = @DNS, Description = @Description, HostID = @HostID, UpdateNumber = @UpdateNumber WHERE ID = @ID";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@ID", DbType.Int32);
            IPParam = this.Allocate("@IP", DbType.String);
            DNSParam = this.Allocate("@DNS", DbType.String);
            DescriptionParam = this.Allocate("@Description", DbType.String);
            HostIDParam = this.Allocate("@HostID", DbType.Int32);
            // UpdateNumber is typed Int64 while the other numeric parameters here are Int32, so it
            // can carry values beyond the 32-bit range.
            UpdateNumber = this.Allocate("@UpdateNumber", DbType.Int64);
        }
    }
}
