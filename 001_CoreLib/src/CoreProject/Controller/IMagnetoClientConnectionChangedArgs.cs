/*
 * Remoting contract carrying a connection State as a plain int.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface IMagnetoClientConnectionChangedArgs
    {
        [Member(1)]
        int State { get; set; }
    }
}
