/*
 * Pairs the string from key 16207 with three parameters created in RemoveAspect: an Int32 id, and
 * Int64 comment id and update number. They stay null before RemoveAspect runs, and their keys
 * repeat those of the five-parameter comment class beside it.
 */
using Microsoft.Data.Sqlite;
using System.Data;
namespace CoreLib
{
  class TextFileInvoker : ReferenceProvider
  {
    public TextFileInvoker(SqliteConnection cnn) : base(cnn) { }
    protected override string    JoinDisk => MenuItemInfo.JoinDisk(16207);
    protected override void RemoveAspect()
    {
      this.idParam                  = Allocate(MenuItemInfo.JoinDisk(10244), DbType.Int32);
      this.commentIDParam           = Allocate(MenuItemInfo.JoinDisk(16123), DbType.Int64);
      this.updateNumberParam        = Allocate(MenuItemInfo.JoinDisk(16163), DbType.Int64);
    }
    public SqliteParameter IDParam    { get => idParam                 ; set => idParam                 = value; }
    public SqliteParameter CommentIDParam { get => commentIDParam          ; set => commentIDParam          = value; }
    public SqliteParameter UpdateNumberParam   { get => updateNumberParam       ; set => updateNumberParam       = value; } SqliteParameter idParam                 , commentIDParam          , updateNumberParam       ;
  }
}
