/*
 * Delegate type for handlers taking IMaghubProtocolConfiguredArgs;
 * IPingServer.MagHubProtocolConfigured uses it.
 */
namespace CoreLib
{
    public delegate void SolutionEditor(Seldevel.Controller.IMaghubProtocolConfiguredArgs args);
}
