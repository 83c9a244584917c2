/*
 * Remoting contract pairing an IComment with the CommentAction applied, matching the two
 * parameters of ICollector.UpdateComment.
 */
namespace Seldevel.Controller
{
    #region Using Directives

    using Remoting;           
    using Seldevel.Model;

    #endregion

    [Contract(1)]
    public interface ICommentChangeArgs
    {
        [Member(1)]
        IComment Comment { get; set; }

        [Member(2)]
        CommentAction Action { get; set; }
    }
}
