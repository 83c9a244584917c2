/*
 * Off or Auto, with Off as zero and thus the default.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public enum DynamicDnsMode {
        Off,
        Auto
    }
}
