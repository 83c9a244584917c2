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
        static AutoResetEvent _queueSignal = new AutoResetEvent(true);
        public DatabaseType()
        {
            StartWorker();
        }

        void StartWorker() =>
            Task.Factory.StartNew(() => ProcessQueue(), TaskCreationOptions.LongRunning);

        internal void RemoveAspect(SendEmail email)
        {
            lock (_pendingEmails)
            {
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
