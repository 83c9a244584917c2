/*
 * How a session is kept, shown as Kept, Will Discard or Kept in Cloud; PersistLocally is the
 * default value.
 */
using Remoting;
using System.ComponentModel.DataAnnotations;

namespace Seldevel.Persistence
{
    [Contract(1)]
    public enum SessionPersistenceMode
    {
        [Display(Name = "Kept")]
        PersistLocally,

        [Display(Name = "Will Discard")]
        AdHoc,

        [Display(Name = "Kept in Cloud")]
        PersistInCloud
    }
}
