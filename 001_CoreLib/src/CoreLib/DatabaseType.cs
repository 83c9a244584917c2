/*
 * Queues SendEmail actions in a static list shared by all instances and sends them on a
 * long-running background task, which snapshots and clears the list under the lock, then sends
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Seldevel.Alerts.Actions;

namespace CoreLib
{
    partial class DatabaseType
    {
        static List<SendEmail> _pendingEmails = new List<SendEmail>();
        /// <summary>
        /// Starts signalled, so the worker's first WaitOne returns at once even with an empty
        /// queue.
        /// </summary>
        static AutoResetEvent _queueSignal = new AutoResetEvent(true);
        public DatabaseType()
        {
            // Each new instance starts another worker on the same static queue and signal.
            StartWorker();
        }

        void StartWorker() =>
            Task.Factory.StartNew(() => ProcessQueue(), TaskCreationOptions.LongRunning);

        /// <summary>
        /// The worker: each time the queue is signalled, sends every pending e-mail once.
        /// </summary>
        void ProcessQueue()
        {
            while (true)
            {
                _queueSignal.WaitOne();
                SendEmail[] emails;
                lock (_pendingEmails)
                {
                    emails = _pendingEmails.ToArray();
                    _pendingEmails.Clear();
                }
                foreach (var email in emails)
                {
                    try
                    {
                        // Blocks until the send completes, so e-mails go out one at a time in
                        // queue order.
                        email.Send().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        email.ReportSendFailure(ex);
                    }
                }
            }
        }

        internal void RemoveAspect(SendEmail email)
        {
            lock (_pendingEmails)
            {
                // An e-mail already pending is neither added again nor re-signalled.
                if (_pendingEmails.IndexOf(email) >= 0)
                    return;

                _pendingEmails.Add(email);
                _queueSignal.Set();
            }
        }

        internal void Allocate(SendEmail email)
        {
            lock (_pendingEmails)
            {
                _pendingEmails.Remove(email);
                _queueSignal.Set();
            }
        }
    }
}
