/*
 * Carries a float progress percentage and a status message as ordered members.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IProgressChangedEventArgs
    {
        [Member(order: 1)]
        float ProgressPercent { get; set; }

        [Member(order: 2)]
        string StatusMessage { get; set; }
    }
}
