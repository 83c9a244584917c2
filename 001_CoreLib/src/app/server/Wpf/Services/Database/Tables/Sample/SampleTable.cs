/*
 * Defines a ReferenceProvider whose RemoveAspect creates two parameters. One is an Int32 session
 * under key 12925, which the other sample classes share. The other is an Int64 timestamp under key
 * 13229.
 */
using Microsoft.Data.Sqlite;
using System.Data;
namespace CoreLib
{
  class ReferenceType : ReferenceProvider
  {
    public ReferenceType    (SqliteConnection cnn) : base(cnn) { }
    protected override string    JoinDisk => MenuItemInfo.JoinDisk(12995);
    protected override void RemoveAspect()
    {
      this.SessionParam         = Allocate(MenuItemInfo.JoinDisk(12925), DbType.Int32);
      this.Timestamp            = Allocate(MenuItemInfo.JoinDisk(13229), DbType.Int64);
    }
    public SqliteParameter SessionParam { get => this.sessionParam  ; set => this.sessionParam  = value; }
    public SqliteParameter Timestamp        { get => this.timestamp          ; set => this.timestamp          = value; } SqliteParameter sessionParam, timestamp        ;
  }
}
