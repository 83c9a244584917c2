/*
 * Defines a public ViewSet subclass that takes its string from key 16672. Its RemoveAspect builds
 * six parameters: an Int32 session and host id, three String values for IP, DNS and description,
 * and an Int64 update number. Results go through ViewBookmark, which throws on a count below one.
 */
using CoreLib;
using Microsoft.Data.Sqlite;
using System.Data;

namespace Seldevel.Persistence
{
  public class HostInsert : CoreLib.ViewSet
  {
    public HostInsert(SqliteConnection connection) : base(connection) { }
    protected override string JoinDisk => CoreLib.MenuItemInfo.JoinDisk(16672);
    protected override void RemoveAspect()
    {
      // Key 12925 with Int32 is the same session pairing used by the sample classes.
      this.SessionParam      = Allocate(MenuItemInfo.JoinDisk(12925), DbType.Int32);
      this.IPParam            = Allocate(MenuItemInfo.JoinDisk(16950), DbType.String);
      this.DNSParam           = Allocate(MenuItemInfo.JoinDisk(16957), DbType.String);
      this.DescriptionParam  = Allocate(MenuItemInfo.JoinDisk(16966), DbType.String);
      this.HostIDParam         = Allocate(MenuItemInfo.JoinDisk(10710), DbType.Int32);
      // Key 16163 is shared with the update-number parameters of the comment classes.
      this.UpdateNumber   = Allocate(MenuItemInfo.JoinDisk(16163), DbType.Int64);
    }

    /// <summary>
    /// This one is an auto-property with no named field, but it is read and written like the
    /// others.
    /// </summary>
    public SqliteParameter SessionParam { get; set; }

    public SqliteParameter IPParam
    {
      get { return this.ipParam; }
      set { this.ipParam = value; }
    } SqliteParameter ipParam;
    public SqliteParameter DNSParam
    {
      get { return this.dnsParam; }
      set { this.dnsParam = value; }
    } SqliteParameter dnsParam;
    public SqliteParameter DescriptionParam
    {
      get { return this.descriptionParam; }
      set { this.descriptionParam = value; }
    } SqliteParameter descriptionParam;
    public SqliteParameter HostIDParam
    {
      get { return this.hostIDParam; }
      set { this.hostIDParam = value; }
    } SqliteParameter hostIDParam;
    public SqliteParameter UpdateNumber
    {
      get { return this.updateNumber; }
      set { this.updateNumber = value; }
    } SqliteParameter updateNumber;
  }
}
