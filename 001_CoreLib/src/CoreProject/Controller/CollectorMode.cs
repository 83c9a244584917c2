/*
 * Byte-backed choice of Local, Magneto or Sentinel, with implicit values 0 to 2.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public enum CollectorMode : byte { 
        Local,
        Magneto,
        Sentinel
    }
}
