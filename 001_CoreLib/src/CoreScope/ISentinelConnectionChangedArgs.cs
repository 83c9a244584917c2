/*
 * Remoting contract holding a single Connected flag for sentinel connections.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface ISentinelConnectionChangedArgs
    {
        [Member(1)]
        bool Connected { get; set; }
    }
}
