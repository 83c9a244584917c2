/*
 * Remoting contract holding a single Connected flag for connection changes.
 */
namespace Seldevel.Controller{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public interface IMagnetoConnectionChangedArgs
    {
        [Member(1)]
        bool Connected { get; set; }
    }
}
