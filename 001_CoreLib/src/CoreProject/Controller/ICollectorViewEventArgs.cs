namespace Seldevel.Controller
{
    #region Using Directives

    using Remoting;

    #endregion

    /// <summary> A client opened or closed the view of a collector. </summary>
    [Contract(1)]
    public interface ICollectorViewEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }
    }
}
