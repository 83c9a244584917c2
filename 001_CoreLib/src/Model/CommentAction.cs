/*
 * Action to take on a comment: none, update, create or delete.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public enum CommentAction
    {
        None,
        Update,
        Create,
        Delete,
    }
}
