/*
 * Wraps a TaskCompletionSource so that code holding only the non-generic base can complete a
 * pending call with a result, an error or cancellation, while the caller awaits the typed task.
 * Only the first completion takes effect; later ones are ignored.
 */
using System;
using System.Threading.Tasks;

namespace Remoting
{
    public abstract class WaitableMessageBase
    {
        /// <summary>
        /// Unique Message ID
        /// </summary>
        public int MessageID;

        public abstract void SetResult(object result);
        public abstract void SetException(Exception e);
        public abstract void SetCancelled();
        public abstract bool IsComplete { get; }

    }

    /// <summary>
    /// A message object that calling code can wait on.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class WaitableMessage<T> : WaitableMessageBase
    {
        /// <summary>
        /// Created without RunContinuationsAsynchronously, so code awaiting the task may resume on
        /// the thread that completes it.
        /// </summary>
        public TaskCompletionSource<T> TaskCompletionSource;

        public override bool IsComplete
        {
            get
            {
                return TaskCompletionSource.Task.IsCompleted;
            }
        }

        public WaitableMessage(int messageID)
        {
            MessageID = messageID;
            TaskCompletionSource = new TaskCompletionSource<T>();
        }

        public override void SetResult(object result)
        {            
            if (TaskCompletionSource.Task.IsCompleted)
                return; // should never happen.
            try
            {
                // A result of the wrong type makes the cast throw, and the waiter then sees that
                // exception. With T = int, for example, a null result throws
                // NullReferenceException.
                TaskCompletionSource.TrySetResult((T)result);
            }
            catch (Exception ex)
            {
                TaskCompletionSource.TrySetException(ex);
            }
        }

        public override void SetException(Exception ex)
        {
            if (!TaskCompletionSource.Task.IsCompleted)
                TaskCompletionSource.TrySetException(ex);
        }

        public override void SetCancelled()
        {
            // Does nothing if the task has already completed.
            TaskCompletionSource.TrySetCanceled();
        }
    }
}
