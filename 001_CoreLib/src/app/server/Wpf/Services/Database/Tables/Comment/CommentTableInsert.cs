/*
 * Defines a CoreLib.ViewSet subclass in Seldevel.Persistence, so it is run through ViewBookmark,
 * which throws when OrderStub reports a count below one. RemoveAspect creates five parameters
 * through the base Allocate and assigns them through the public setters, which store them in the
 * backing fields.
 */
using CoreLib;
using Microsoft.Data.Sqlite;
using System.Data;

namespace Seldevel.Persistence
{
  class CommentInsert : CoreLib.ViewSet
  {
    public CommentInsert(SqliteConnection connection) : base(connection) { }
    protected override string JoinDisk => CoreLib.MenuItemInfo.JoinDisk(16383);
    protected override void RemoveAspect()
    {
      // Keys 16144, 16123 and 16163 match those used by the CoreLib comment classes, so these
      // parameters are created under the same strings.
      this.SessionIDParam = Allocate(MenuItemInfo.JoinDisk(10689), DbType.Int32);
      this.ContentsParam = Allocate(MenuItemInfo.JoinDisk(16144), DbType.String);
      // DbType.Int64 means the date is passed as a 64-bit integer, not as a DateTime.
      this.DateParam = Allocate(MenuItemInfo.JoinDisk(16661), DbType.Int64);
      this.CommentIDParam = Allocate(MenuItemInfo.JoinDisk(16123), DbType.Int64);
      this.UpdateNumberParam = Allocate(MenuItemInfo.JoinDisk(16163), DbType.Int64);
    }
    /// <summary>
    /// IDParam is not created in RemoveAspect, so it holds only what a caller assigns.
    /// </summary>
    public SqliteParameter IDParam
    {
      get { return this.idParam; }
      set { this.idParam = value; }
    } SqliteParameter idParam;
    public SqliteParameter CommentIDParam
    {
      get { return this.commentIDParam; }
      set { this.commentIDParam = value; }
    } SqliteParameter commentIDParam;
    public SqliteParameter SessionIDParam
    {
      get { return this.sessionIDParam; }
      set { this.sessionIDParam = value; }
    } SqliteParameter sessionIDParam;
    public SqliteParameter ContentsParam
    {
      get { return this.contentsParam; }
      set { this.contentsParam = value; }
    } SqliteParameter contentsParam;
    public SqliteParameter DateParam
    {
      get { return this.dateParam; }
      set { this.dateParam = value; }
    } SqliteParameter dateParam;
    public SqliteParameter UpdateNumberParam
    {
      get { return this.updateNumberParam; }
      set { this.updateNumberParam = value; }
    } SqliteParameter updateNumberParam;
  }
}
