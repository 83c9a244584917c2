/*
 * Remoting contract reporting a host ID and whether that host now has an alert.
 */
namespace Seldevel.Controller{
    #region Using Directives

    using Remoting;    

    #endregion

    [Contract(1)]
    public interface IHostHasAlertChangedArgs
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        bool HasAlert { get; set; }
    }
}
