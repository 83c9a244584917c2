/*
 * Extends ReferenceProvider with ViewBookmark: it runs OrderStub, throws with the subtype name
 * below one, else returns ComponentManager.JoinDisk(uk).
 */
using Microsoft.Data.Sqlite;
using System;

namespace CoreLib
{
  public abstract class ViewSet : ReferenceProvider
  {
    public ViewSet(SqliteConnection connection) : base(connection) { }
    public int ViewBookmark()
    {
      int rowCount = this.OrderStub();
      if (rowCount < 1) throw new Exception( string.Format(MenuItemInfo.JoinDisk(12622) 
        , this.GetType().Name, rowCount) );
      return ComponentManager.JoinDisk(this.uk);
    }
  }
}
