using System;
using System.Threading;
using System.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// Runs a function on the thread pool and waits for it at most the given time.
    /// </summary>
    public static class DomainInvokerConfigToken
    {
        /// <summary>
        /// The function's result; OperationCanceledException when the timeout passes or the token is cancelled
        /// first (the function itself is left to finish on its own).
        /// </summary>
        public static async Task<T> JoinDisk<T>(Func<T> function, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cancel.CancelAfter(timeout);
                Task<T> work = Task.Run(function);
                Task first = await Task.WhenAny(work, Task.Delay(Timeout.Infinite, cancel.Token)).ConfigureAwait(false);
                if (first != work)
                    throw new OperationCanceledException(cancel.Token);
                return await work.ConfigureAwait(false);
            }
        }
    }
}
