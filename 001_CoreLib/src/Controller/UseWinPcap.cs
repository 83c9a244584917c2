/*
 * Three-way setting for WinPcap use: never, only if available, or always.
 */
namespace Seldevel.Controller
{
    public enum UseWinPcap
    {
        Never,
        IfAvailable,
        Always
    }
}
