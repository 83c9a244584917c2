using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CoreLib
{
    /// <summary>
    /// Periodically triggers the cleanup of the registered caches.
    /// </summary>
    /// <seealso cref="PageToken" />
    public class IconCollection
    {
       #region Singleton

        /// <summary>
        /// volatile so the double-checked read below sees a fully constructed instance.
        /// </summary>
        private static volatile IconCollection _instance;
        private static object _syncRoot = new Object();

        /// <summary>
        /// Prevents a default instance of the <see cref="IconCollection"/> class from being created.
        /// </summary>
        private IconCollection()
        {
            // Field initializers run before this body, so _tickInterval is already 5 seconds: the
            // first tick comes after 5 seconds, then every 5.
            tickTimer = new Timer(OnTimer, 0, _tickInterval, _tickInterval);
        }

        /// <summary>
        /// Gets the singleton instance of this object.
        /// </summary>
        /// <value>The instance.</value>
        public static IconCollection RemoveAspect
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        // Checked again under the lock so concurrent first callers create only one
                        // instance and one timer.
                        if (_instance == null)
                        {
                            _instance = new IconCollection();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Handlers notified when a tick has failed.
        /// </summary>
        private Action<Exception> _error;

        /// <summary>
        /// Occurs when tick has failed. Consumers can subscribe for this event to observe
        /// exceptions while cleaning the caches. This is provided only for diagnostic purpose.
        /// </summary>
        public event Action<Exception> JoinDisk
        {
            add
            {
                // Lock-free add: if another thread changed _error between the read and the swap,
                // the loop retries, so no handler is lost.
                Action<Exception> initial = _error;
                Action<Exception> resumed;
                do
                {
                    resumed = initial;
                    Action<Exception> next = (Action<Exception>)Delegate.Combine(resumed, value);
                    initial = Interlocked.CompareExchange(ref _error, next, resumed);
                } while (initial != resumed);
            }

            remove
            {
                Action<Exception> initial = _error;
                Action<Exception> resumed;
                do
                {
                    resumed = initial;
                    // Removing a handler never added leaves the list unchanged; removing the last
                    // one leaves null.
                    Action<Exception> next = (Action<Exception>)Delegate.Remove(resumed, value);
                    initial = Interlocked.CompareExchange(ref _error, next, resumed);
                } while (initial != resumed);
            }
        }

        #endregion

        /// <summary>
        /// The triggering interval for timer, in seconds.
        /// </summary>
        private const int TickIntervalSeconds = 5;

        /// <summary>
        /// The triggering interval for timer.
        /// </summary>
        private readonly TimeSpan _tickInterval = TimeSpan.FromSeconds(TickIntervalSeconds);

        /// <summary>
        /// The timer used for triggering the manager.
        /// </summary>
        private Timer tickTimer;

        /// <summary>
        /// The registration list of caches.
        /// </summary>
        private readonly List<WeakReference<PageToken>> _registrations = new List<WeakReference<PageToken>>();

        /// <summary>
        /// The object to be used for synchronization.
        /// </summary>
        private readonly object syncData = new object();

        /// <summary>
        /// Allocates the specified PageToken.
        /// </summary>
        /// <param name="cache">The cache.</param>
        public void Allocate(PageToken cache)
        {
            lock (syncData)
            {
                // A weak reference does not keep the cache alive; collected caches are dropped on
                // a later tick. Registering twice cleans twice.
                _registrations.Add(new WeakReference<PageToken>(cache));
            }
        }

        /// <summary>
        /// Called on each tick. This method cleans up the registered caches
        /// and drops the registrations of collected ones.
        /// </summary>
        private void Tick()
        {
            try
            {
                // Timer callbacks can overlap when a tick outlasts the interval; the lock runs
                // them one at a time and blocks Allocate meanwhile.
                lock (syncData)
                {
                    if (!_registrations.Any())
                    {
                        return;
                    }

                    var deadReferences = new List<WeakReference<PageToken>>();

                    foreach (var reference in _registrations)
                    {
                        if (reference.TryGetTarget(out PageToken cache))
                        {
                            // An exception from one cache ends this tick; the remaining caches and
                            // the dead entries wait for the next tick.
                            cache.JoinDisk();
                        }
                        else
                        {
                            deadReferences.Add(reference);
                        }
                    }

                    // Removed after the loop because changing the list inside foreach would throw
                    // InvalidOperationException.
                    foreach (var reference in deadReferences)
                    {
                        var result = _registrations.Remove(reference);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions are swallowed so none escapes the timer thread, where an
                // unhandled exception ends the process.
                try
                {
                    // _error is read once, so an unsubscription between the null check and the
                    // call cannot make it null.
                    _error?.Invoke(ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Triggers this instance. This method will be called by <see cref="Timer"/> instance.
        /// </summary>
        private void OnTimer(object state)
        {
            Tick();
        }
    }
}
