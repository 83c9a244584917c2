/*
 * Wraps a parameterized SELECT of IPMetrics rows for one session and one host whose Timestamp lies
 * in a range, returned in Timestamp order. RemoveAspect creates the four parameters and exposes
 * them as properties.
 */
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

        protected override string JoinDisk => "SELECT LatencyAverage, LatencyMinimum, LatencyMaximum, SentCount, LostCount, HostDbID, Jitter, HasStartStop, HasNonParticipating, Timestamp FROM IPMetrics WHERE SessionDbID = @SessionDbID AND HostDbID = @HostDbID AND Timestamp >= @StartDate AND Timestamp <= @EndDate ORDER BY Timestamp";

        protected override void RemoveAspect()
        {
            // Both bounds are Int64 and are compared with >= and <=, so the range is inclusive: a
            // row stamped exactly at StartDate or EndDate is returned.
            StartDateParam = this.Allocate("@StartDate", DbType.Int64);
            EndDataParam = this.Allocate("@EndDate", DbType.Int64);
            SessionDbIDParam = this.Allocate("@SessionDbID", DbType.Int32);
            HostDbIDParam = this.Allocate("@HostDbID", DbType.Int32);
        }
    }
}
