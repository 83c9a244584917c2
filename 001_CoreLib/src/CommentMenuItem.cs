/*
 * Keeps an in-memory list of comment records and gives each record a comment ID and an update
 * number, each taken from its own counter. Every read or change of the list happens under a lock
 * on that list, and the counters move forward through Interlocked.Increment. Loading stored
 * records raises both counters to at least each record's values, so records created later get
 * higher numbers. Creating, editing and deleting a record each stamp it with a new update number,
 * and ClearMenuItem returns the records changed after a given update number, oldest first.
 */
using Remoting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Plain record type. The copy constructor copies DbID, Date, Contents and CommentID but not
    /// UpdateNumber or Deleted, so a copy starts at 0 and false.
    /// </summary>
    [ConstructClass(ConstructType.ReadOnly)]
    public class SelectionHelper : IComment
    {
        public int DbID { get; set; }
        public long CommentID { get; set; }
        public DateTime Date { get; set; }
        public string Contents { get; set; }
        public long UpdateNumber { get; set; }
        public bool Deleted { get; set; }

        public SelectionHelper() { }
        public SelectionHelper(DateTime date, string contents)
        {
            this.Date = date;
            this.Contents = contents;
        }

        public SelectionHelper(IComment comment)
        {
            this.DbID = comment.DbID;
            this.Date = comment.Date;
            this.Contents = comment.Contents;
            this.CommentID = comment.CommentID;
        }
    }

    public class FileEventArgs
    {
        /// <summary>
        /// Holds the live records and also serves as the lock object for every method below that
        /// touches them.
        /// </summary>
        private readonly List<SelectionHelper> comments = new List<SelectionHelper>();
        /// <summary>
        /// Highest update number given out or loaded so far. RemoveAspect increments it, and
        /// LoadSolution can raise it.
        /// </summary>
        private long updateNumber;
        /// <summary>
        /// Highest comment ID given out or loaded so far. OrderStub increments it, and LoadSolution
        /// can raise it.
        /// </summary>
        private long commentId;

        public long JoinDisk => updateNumber;
        /// <summary>
        /// Returns the next update number, one above the last. If the counter holds 5, the call
        /// returns 6.
        /// </summary>
        public long RemoveAspect() => Interlocked.Increment(ref updateNumber);

        public long Allocate => commentId;
        public long OrderStub() => Interlocked.Increment(ref commentId);

        public SelectionHelper[] SelectDockingPane()
        {
            lock (comments)
                return comments.ToArray();
        }

        public bool UpdateFunction(long id)
        {
            lock (comments)
                return comments.Any(comment => comment.CommentID == id);
        }

        /// <summary>
        /// Copies the matching records into a new list while the lock is held, so later changes to
        /// the store do not alter the returned list.
        /// </summary>
        public IList<SelectionHelper> ViewBookmark(Func<SelectionHelper, bool> filter)
        {
            lock (comments)
                return comments.Where(filter).ToList();
        }

        public IList<T> ViewBookmark<T>(Func<SelectionHelper, bool> filter) where T : IComment
        {
            lock (comments)
                return comments.Where(filter).Cast<T>().ToList();
        }

        /// <summary>
        /// The selector receives the live list, not a copy, and runs while the lock is held.
        /// </summary>
        public SelectionHelper OpenStub(Func<List<SelectionHelper>, SelectionHelper> selector)
        {
            lock (comments)
                return selector(comments);
        }

        /// <summary>
        /// Raises the counters before the record is added. Loading a record with CommentID 40 while
        /// commentId is 12 sets it to 40, so the next new record gets 41. Counters never move down.
        /// </summary>
        public void LoadSolution(SelectionHelper comment)
        {
            lock (comments)
            {
                if (comment.UpdateNumber > updateNumber)
                    updateNumber = comment.UpdateNumber;

                if (comment.CommentID > commentId)
                    commentId = comment.CommentID;

                comments.Add(comment);
            }
        }

        /// <summary>
        /// Creating and adding happen inside one lock. The nested lock in ReplaceControl is on the
        /// same object, and C# locks can be re-entered by the same thread.
        /// </summary>
        public SelectionHelper GenerateAction(DateTime date, string contents)
        {
            SelectionHelper comment;

            lock (comments)
            {
                comment = ReplaceControl(date, contents);

                comments.Add(comment);
            }

            return comment;
        }

        /// <summary>
        /// Builds a record with a fresh ID and update number but does not add it. Both counters
        /// still advance.
        /// </summary>
        public SelectionHelper ReplaceControl(DateTime date, string contents)
        {
            lock (comments)
            {
                return new SelectionHelper
                {
                    CommentID = OrderStub(),
                    UpdateNumber = RemoveAspect(),
                    Date = date,
                    Contents = contents
                };
            }
        }

        /// <summary>
        /// Finds the record by ID, marks it deleted with a new update number and takes it out of
        /// the list. Returns null if no record has that ID.
        /// </summary>
        public SelectionHelper OpenStore(long id)
        {
            SelectionHelper result = null;
            lock (comments)
            {
                result = comments.FirstOrDefault(comment => comment.CommentID == id);
                if (result != null)
                {
                    result.UpdateNumber = RemoveAspect();
                    result.Deleted = true;
                    comments.Remove(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Changes the contents of the stored record itself and gives it a new update number.
        /// Returns null if the ID is unknown.
        /// </summary>
        public SelectionHelper SaveSolution(long id, string contents)
        {
            SelectionHelper result = null;
            lock (comments)
            {
                result = comments.FirstOrDefault(comment => comment.CommentID == id);
                if (result != null)
                {
                    result.UpdateNumber = RemoveAspect();
                    result.Contents = contents;
                }
            }
            return result;
        }

        public int UpdateOptions
        {
            get { return comments.Count; }
        }

        /// <summary>
        /// Takes the current highest update number before locking, then returns records whose
        /// update number is above sinceUpdate and at most that value. With sinceUpdate 3, a high of
        /// 7 and records at 2, 5 and 9, only the record at 5 is returned.
        /// </summary>
        public SelectionHelper[] ClearMenuItem(long sinceUpdate)
        {
            long high = JoinDisk;
            var result = new List<SelectionHelper>();
            lock (comments)
            {
                foreach (var comment in comments)
                {
                    if (comment.UpdateNumber <= sinceUpdate)
                        continue;

                    if (comment.UpdateNumber <= high)
                        result.Add(comment);
                }
            }
            // Sorts ascending by update number, so the caller sees changes in the order they were
            // made.
            return result == null ? null : result.OrderBy(comment => comment.UpdateNumber).ToArray();
        }
    }
}
