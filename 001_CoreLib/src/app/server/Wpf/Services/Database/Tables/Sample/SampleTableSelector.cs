/*
 * Defines a ReferenceProvider whose RemoveAspect creates four parameters: an Int32 session, Int64
 * start and end database ids, and an Int32 limit. It takes its string from key 13250.
 */
using Microsoft.Data.Sqlite;
using System.Data;
namespace CoreLib
{
  class ViewDictionary : ReferenceProvider
  {
    public ViewDictionary   (SqliteConnection cnn) : base(cnn) { }
    protected override string    JoinDisk => MenuItemInfo.JoinDisk(13250);
    protected override void RemoveAspect()
    {
      this.sessionParam       = Allocate(MenuItemInfo.JoinDisk(12925), DbType.Int32);
      // The start and end ids are Int64 while the session and limit are Int32.
      this.startDbIDParam     = Allocate(MenuItemInfo.JoinDisk(14266), DbType.Int64);
      this.endDbIDParam       = Allocate(MenuItemInfo.JoinDisk(14281), DbType.Int64);
      this.limitParam         = Allocate(MenuItemInfo.JoinDisk(14294), DbType.Int32);
    }
    /// <summary>
    /// Setters swap the parameter objects themselves. The fields stay null until RemoveAspect has
    /// run.
    /// </summary>
    public SqliteParameter SessionParam        { get => sessionParam       ; set => sessionParam       = value; }
    public SqliteParameter StartDbIDParam      { get => startDbIDParam     ; set => startDbIDParam     = value; }
    public SqliteParameter EndDbIDParam        { get => endDbIDParam       ; set => endDbIDParam       = value; }
    public SqliteParameter LimitParam            { get => limitParam         ; set => limitParam         = value; } SqliteParameter sessionParam       , startDbIDParam     , endDbIDParam       , limitParam         ;
  }
}
