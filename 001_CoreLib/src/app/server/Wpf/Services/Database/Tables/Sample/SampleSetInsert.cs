/*
 * Defines a public ViewSet subclass whose RemoveAspect creates four parameters: an Int32 session
 * and route, an Int64 date-time and a Binary latencies value. All four are reached through
 * settable properties whose fields stay null until RemoveAspect runs.
 */
using CoreLib;
using Microsoft.Data.Sqlite;
using System.Data;

namespace Seldevel.Persistence
{
  public class SampleSetInsert : CoreLib.ViewSet
  {
    public SampleSetInsert(SqliteConnection connection) : base(connection) { }
    protected override string JoinDisk => CoreLib.MenuItemInfo.JoinDisk(12705);
    protected override void RemoveAspect()
    {
      this.SessionParam      = Allocate(MenuItemInfo.JoinDisk(12925), DbType.Int32);
      this.RouteParam = Allocate(MenuItemInfo.JoinDisk(12942), DbType.Int32);
      // The date-time goes in as a 64-bit integer, not a DateTime.
      this.DateTimeParam    = Allocate(MenuItemInfo.JoinDisk(12955), DbType.Int64);
      // DbType.Binary passes the latencies value as a byte blob, not as a number or text.
      this.LatenciesParam    = Allocate(MenuItemInfo.JoinDisk(12974), DbType.Binary);
    }

    public SqliteParameter SessionParam
    {
      get { return this.sessionParam; }
      set { this.sessionParam = value; }
    } SqliteParameter sessionParam;
    public SqliteParameter RouteParam
    {
      get { return this.routeParam; }
      set { this.routeParam = value; }
    } SqliteParameter routeParam;
    public SqliteParameter DateTimeParam
    {
      get { return this.dateTimeParam; }
      set { this.dateTimeParam = value; }
    } SqliteParameter dateTimeParam;
    public SqliteParameter LatenciesParam
    {
      get { return this.latenciesParam; }
      set { this.latenciesParam = value; }
    } SqliteParameter latenciesParam;
  }
}
