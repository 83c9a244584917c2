/*
 * Per-host event source raising trace hop and host name events for HostID;
 * ICollector.GetHostEvents returns it.
 */
namespace Seldevel.Controller{
    #region Using Directives

    using CoreLib;
    using Remoting;

    #endregion

    [Contract(1)]
    public interface IHostEvents
    {
        event EmulatorLoader TraceHop;

        event DockingPaneSite HostNameChanged;

        [Member(1)]
        string ContractID { get; set; }
        [Member(2)]
        int HostID { get; set; }
    }
}
