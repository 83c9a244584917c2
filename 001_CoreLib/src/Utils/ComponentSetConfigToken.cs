using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// A named work queue for blocking jobs (DNS look-ups): runs them on at most maxThreads own background
    /// threads, so they do not hold thread-pool threads. A thread that has waited idleTimeout for work ends.
    /// </summary>
    public sealed class ComponentSetConfigToken : IDisposable
    {
        private readonly string name;
        private readonly int maxThreads;
        private readonly TimeSpan idleTimeout;
        private readonly Queue<Action> work = new Queue<Action>();
        private int threads;
        private int idle;
        private bool disposed;

        public ComponentSetConfigToken(string name, int maxThreads, TimeSpan idleTimeout)
        {
            this.name = name;
            this.maxThreads = maxThreads;
            this.idleTimeout = idleTimeout;
        }

        /// <summary>Queues a job; the task ends with its result or its exception.</summary>
        public Task<T> OrderStub<T>(Func<T> function)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (work)
            {
                if (disposed)
                    throw new ObjectDisposedException(name);
                work.Enqueue(() =>
                {
                    try
                    {
                        result.SetResult(function());
                    }
                    catch (Exception ex)
                    {
                        result.SetException(ex);
                    }
                });
                if (work.Count > idle && threads < maxThreads)
                {
                    threads++;
                    new Thread(Run) { Name = name, IsBackground = true }.Start();
                }
                Monitor.Pulse(work);
            }
            return result.Task;
        }

        private void Run()
        {
            while (true)
            {
                Action job;
                lock (work)
                {
                    while (work.Count == 0)
                    {
                        if (disposed)
                        {
                            threads--;
                            return;
                        }
                        idle++;
                        bool woken = Monitor.Wait(work, idleTimeout);
                        idle--;
                        if (!woken && work.Count == 0)
                        {
                            threads--;
                            return;
                        }
                    }
                    job = work.Dequeue();
                }
                job();
            }
        }

        /// <summary>Takes no more jobs; the threads end once the queued ones are done.</summary>
        public void Dispose()
        {
            lock (work)
            {
                disposed = true;
                Monitor.PulseAll(work);
            }
        }
    }
}
