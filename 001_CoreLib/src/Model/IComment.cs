using Remoting;
using System;

namespace Seldevel.Model
{
    /// <summary>
    /// DbID is an int and CommentID is a long. Copying a server ID into DbID needs a narrowing
    /// cast.
    /// </summary>
    [Contract(1)]
    public interface IComment
    {
        /// <summary>
        /// The ID assigned to the comment -- zero if a new comment already in the database.
        /// </summary>
        [Member(order: 1)]
        int DbID { get; set; }

        /// <summary>
        /// The date when the session commented was captured for a trace -- not date added to database
        /// </summary>
        [Member(order: 2)]
        DateTime  Date { get; set; }

        /// <summary>
        /// Contents of the comment
        /// </summary>
        [Member(order: 3)]
        string Contents { get; set; }

        /// <summary>
        /// The ID of the comment on the server -- zero if one doesn't exist there
        /// </summary>
        [Member(order: 4)]
        long CommentID { get; set; }
    }
}
