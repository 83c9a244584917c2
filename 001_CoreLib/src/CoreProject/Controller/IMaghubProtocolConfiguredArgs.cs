/*
 * Remoting contract with one flag, SelfConfiguredMagneto; SolutionEditor handlers receive it.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IMaghubProtocolConfiguredArgs
    {
        [Member(1)]
        bool SelfConfiguredMagneto { get; set; }
    }
}
