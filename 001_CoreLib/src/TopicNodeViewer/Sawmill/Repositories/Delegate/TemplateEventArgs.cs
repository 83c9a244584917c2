using System.Data;
using Microsoft.Data.Sqlite;
using CoreLib;
namespace CoreLib
{
    public class TemplateEventArgs(SqliteConnection connection) : ReferenceProvider(connection)
    {
        public SqliteParameter StartDateParam
        {
            get;
            set;
        }

        public SqliteParameter EndDataParam { get; set; }
        public SqliteParameter SessionDbIDParam { get; set; }
        public SqliteParameter HostDbIDParam { get; set; }

        protected override string JoinDisk => "SELECT SqliteTables.name, SqliteColumns.cid, SqliteColumns.name, SqliteColumns.type, SqliteColumns.pk FROM SqliteTables LEFT JOIN SqliteColumns ON SqliteTables.name=SqliteColumns.tbl_name WHERE SqliteTables.type = 'table' AND SqliteTables.tbl_name NOT LIKE 'sqlite_%';BEGIN TRANSACTION; CREATE TABLE Test3 (ID number NOT NULL, SessionDbID number NOT NULL, HostDbID number NOT NULL)";

        protected override void RemoveAspect()
        {
            StartDateParam = this.Allocate("@StartDate", DbType.Int64);
            EndDataParam = this.Allocate("@EndDate", DbType.Int64);
            SessionDbIDParam = this.Allocate("@SessionDbID", DbType.Int32);
            HostDbIDParam = this.Allocate("@HostDbID", DbType.Int32);
        }
    }
}
