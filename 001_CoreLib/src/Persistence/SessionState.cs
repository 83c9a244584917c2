/*
 * Session states; Active is the default value, and WillDelete displays as Will Delete.
 */
using Remoting;
using System.ComponentModel.DataAnnotations;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public enum SessionState
    {
        Active,
        Pause,
        Archived,

        [Display(Name = "Will Delete")]
        WillDelete,

        Unknown
    }
}
