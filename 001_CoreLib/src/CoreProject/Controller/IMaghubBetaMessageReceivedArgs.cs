/*
 * Remoting contract carrying a message text together with a Disable flag.
 */
namespace Seldevel.Controller{
    #region Using Directives

    using Remoting;

    #endregion

    [Contract(1)]
    public interface IMaghubBetaMessageReceivedArgs
    {
        [Member(1)]
        string Message { get; set; }
        [Member(2)]
        bool Disable { get; set; }
    }
}
