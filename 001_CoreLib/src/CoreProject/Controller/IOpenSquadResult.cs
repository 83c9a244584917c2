/*
 * Remoting contract wrapping the OpenSquadResultStatus outcome of opening a squad.
 */
namespace Seldevel.Controller{
    using Remoting;

    [Contract(1)]
    public interface IOpenSquadResult  
    {
        [Member(1)]
        OpenSquadResultStatus Status { get; set; }
    }
}
