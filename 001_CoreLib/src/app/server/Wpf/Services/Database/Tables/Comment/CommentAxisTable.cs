/*
 * Supplies a ReferenceProvider subclass whose JoinDisk property yields the string looked up by key
 * 15863. Its RemoveAspect override creates five typed parameters through the base Allocate and
 * keeps them in fields behind settable properties. RemoveAspect is protected and is not called
 * here, so the fields stay null until it has run.
 */
using Microsoft.Data.Sqlite;
using System.Data;
namespace CoreLib
{
  class FileDesigner : ReferenceProvider
  {
    public FileDesigner(SqliteConnection cnn) : base(cnn) { }
    protected override string    JoinDisk => MenuItemInfo.JoinDisk(15863);
    protected override void RemoveAspect()
    {
      this.idParam                 = Allocate(MenuItemInfo.JoinDisk(10244), DbType.Int32);
      // Keys 16123, 16144 and 16163 are also used by CommentInsert, so these parameters are
      // created under the same strings as its parameters.
      this.commentIDParam          = Allocate(MenuItemInfo.JoinDisk(16123), DbType.Int64);
      this.contentsParam           = Allocate(MenuItemInfo.JoinDisk(16144), DbType.String);
      this.updateNumberParam       = Allocate(MenuItemInfo.JoinDisk(16163), DbType.Int64);
      this.deletedParam            = Allocate(MenuItemInfo.JoinDisk(16190), DbType.Int32);
    }
    /// <summary>
    /// Each setter replaces the SqliteParameter object held in the field. It does not change the
    /// Value of the parameter that RemoveAspect created.
    /// </summary>
    public SqliteParameter IDParam { get => idParam             ; set => idParam             = value; }
    public SqliteParameter CommentIDParam           { get => commentIDParam          ; set => commentIDParam          = value; }
    public SqliteParameter ContentsParam        { get => contentsParam           ; set => contentsParam           = value; }
    public SqliteParameter UpdateNumberParam         { get => updateNumberParam       ; set => updateNumberParam       = value; }
    public SqliteParameter DeletedParam        { get => deletedParam            ; set => deletedParam            = value; } SqliteParameter idParam             , commentIDParam          , contentsParam           , updateNumberParam       , deletedParam            ;
  }
}
