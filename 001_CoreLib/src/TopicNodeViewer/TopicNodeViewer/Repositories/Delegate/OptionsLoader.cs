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

        protected override string JoinDisk => "INSERT INTO Hosts (RouteHostID, IP, DNS, HostDescription) VALUES(@RouteHostID, @IP, @DNS, @HostDescription); UPDATE HostCount SET HostCount.UpdateNumber = @UpdateNumber";

        protected override void RemoveAspect()
        {
            IDParam = this.Allocate("@RouteID", DbType.Int32);
            IPParam = this.Allocate("@IP", DbType.String);
            DNSParam = this.Allocate("@DNS", DbType.String);
            DescriptionParam = this.Allocate("@HostDescription", DbType.String);
            HostIDParam = this.Allocate("@RouteHostID", DbType.Int32);
            UpdateNumber = this.Allocate("@UpdateNumber", DbType.Int64);
        }
    }
}
