/*
 * Remoting contract carrying the old and new DynamicDnsMode of a session.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface ISessionDynamicDnsModeChangedEventArgs
    {
        [Member(1)]
        DynamicDnsMode OldMode { get; set; }
        [Member(2)]
        DynamicDnsMode NewMode { get; set; }
    }
}
