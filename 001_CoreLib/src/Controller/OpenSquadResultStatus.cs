/*
 * Outcome of opening a squad: success, squad not found, or already open.
 */
namespace Seldevel.Controller
{
    public enum OpenSquadResultStatus
    {
        Success,
        SquadNotFound,
        AlreadyOpen,
    }
}
