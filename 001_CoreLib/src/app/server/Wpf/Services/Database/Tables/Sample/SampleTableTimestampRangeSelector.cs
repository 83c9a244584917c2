/*
 * Defines a ReferenceProvider whose RemoveAspect creates five parameters: an Int32 session, Int64
 * start and end times, and Int32 counts for extra samples before and for the most samples to load.
 * Public constants number four of these settings.
 */
using Microsoft.Data.Sqlite;
using System.Data;
namespace CoreLib
{
  class DialogQueue : ReferenceProvider
  {
    public DialogQueue(SqliteConnection cnn) : base(cnn) { }
    /// <summary>
    /// The constants number the four range settings from 0 to 3, in the order start time, end time,
    /// extra samples before, max samples. The session has no index.
    /// </summary>
    public const int StartTimeIndex = 0;
    public const int EndTimeIndex = 1;
    public const int ExtraSamplesBeforeIndex = 2;
    public const int MaxSamplesToLoadIndex = 3;
    protected override string    JoinDisk => MenuItemInfo.JoinDisk(14307);
    protected override void RemoveAspect()
    {
      this.sessionParam            = Allocate(MenuItemInfo.JoinDisk(12925), DbType.Int32);
      this.startTimeParam          = Allocate(MenuItemInfo.JoinDisk(15753), DbType.Int64);
      this.endTimeParam            = Allocate(MenuItemInfo.JoinDisk(15774), DbType.Int64);
      this.extraSamplesBeforeParam = Allocate(MenuItemInfo.JoinDisk(15791), DbType.Int32);
      // This field and property are named MaxSamplesToLoad, without the Param ending of the
      // others, yet they hold a SqliteParameter like the rest.
      this.maxSamplesToLoad        = Allocate(MenuItemInfo.JoinDisk(15828), DbType.Int32);
    }
    public SqliteParameter SessionParam       { get => sessionParam            ; set => sessionParam            = value; }
    public SqliteParameter StartTimeParam      { get => startTimeParam          ; set => startTimeParam          = value; }
    public SqliteParameter EndTimeParam        { get => endTimeParam            ; set => endTimeParam            = value; }
    public SqliteParameter ExtraSamplesBeforeParam       { get => extraSamplesBeforeParam ; set => extraSamplesBeforeParam = value; }
    public SqliteParameter MaxSamplesToLoad        { get => maxSamplesToLoad        ; set => maxSamplesToLoad        = value; } SqliteParameter sessionParam            , startTimeParam          , endTimeParam            , extraSamplesBeforeParam , maxSamplesToLoad        ;
  }
}
