using System;
using System.Diagnostics;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// Start marker of a worker loop: names the current thread after the loop (if it has no name yet)
    /// and writes the message to the trace log.
    /// </summary>
    public static class MenuInfoConfigToken
    {
        public static Thread JoinDisk(string name)
        {
            Thread thread = Thread.CurrentThread;
            if (thread.Name == null)
                thread.Name = name;
            Trace.WriteLine(string.Format("{0:O} [{1}] {2}", DateTime.Now, thread.ManagedThreadId, name));
            return thread;
        }
    }
}
