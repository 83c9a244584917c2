using System;
using System.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// Observes a task that nobody awaits: an exception it ends with goes to the handler instead of being lost.
    /// </summary>
    public static class FormContextConfigToken
    {
        public static async Task Allocate(Task task, Action<Exception> onError)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        }

        /// <summary>The task's result, or default(T) when it failed (the exception goes to the handler).</summary>
        public static async Task<T> Allocate<T>(Task<T> task, Action<Exception> onError)
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
                return default(T);
            }
        }
    }
}
