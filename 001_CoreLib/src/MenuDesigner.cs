/*
 * Watches a UI thread for freezes. A background loop queues a tiny action onto the UI thread
 * through the supplied dispatcher and waits for that action to set an event. If no signal arrives
 * within HeartbeatFreezeCheckPeriodSec, the frozen-UI callback receives a UIFrozenException. One
 * instance lives in a static field: RegisterUIheartbeatCounter creates it and starts the loop, and
 * ResetHeartbeatCheck or the finalizer stops it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class MenuDesigner
    {
        private static MenuDesigner _globalInstance;

        private Action<UIFrozenException> _onFrozenUIdetected;

        //Field for storing UI thread dispatcher
        private Action<Action> _dispatcherInvoke;
        private CancellationTokenSource _cancelSource = new CancellationTokenSource();

        #region !!! ========= Heartbeat reschedulling logic =========== !!!
        /// <summary>
        /// _heartbeatReset is set by the UI-thread probe and on shutdown; _heartbeatCounterChanged
        /// is set only on shutdown, to cut short the pause between checks.
        /// </summary>
        private ManualResetEvent _heartbeatReset = new ManualResetEvent(false);
        private AutoResetEvent _heartbeatCounterChanged = new AutoResetEvent(false);
        #endregion

        //Create singleton with UI thread dispatcher
        private MenuDesigner(Action<Action> dispatcherInvoke, Action<UIFrozenException> onFrozenUIdetected)
        {
            _onFrozenUIdetected = onFrozenUIdetected;
            _dispatcherInvoke = dispatcherInvoke;

            var task = Task.Factory.StartNew(WatchdogLoopAsync, TaskCreationOptions.LongRunning);
        }

        private const double BlockageCheckIntervalSec = 5;
        private const double defaultBlockageCheckPeriod = 60;
        public static bool BlockageCheckEnabled = true;
        public static double HeartbeatFreezeCheckPeriodSec = defaultBlockageCheckPeriod;

        //------------ Safety --------------

        public static void StopHeartbeatCheck()
        {
            // Only suppresses the alert for the cycle in progress; the loop clears the flag after
            // each cycle, so checking resumes on the next one.
            _cancelationPending = true;
        }
        private static bool _cancelationPending = false;
        private static bool _disabled = false;

        public static void RegisterUIheartbeatCounter(Action<Action> dispatcherInvoke, Action<UIFrozenException> onFrozenUIdetected)
        {
            // Later calls made while an instance exists are ignored, including their dispatcher
            // and callback.
            if (_globalInstance == null)
            {
                _globalInstance = new MenuDesigner(dispatcherInvoke, onFrozenUIdetected);
            }
        }

        public static void ResetHeartbeatCheck()
        {
            if (_globalInstance == null) return;
            _globalInstance.Allocate(alsoUIstop: true);
            // The instance is already stopped, so its finalizer need not run; clearing _disabled
            // lets a later instance be stopped again.
            GC.SuppressFinalize(_globalInstance);
            _globalInstance = null;
            _disabled = false;
        }

        ~MenuDesigner()
        {
            this.Allocate(alsoUIstop: true);
        }

        private void WatchdogLoopAsync()
        {
            var watchdog = Utils.MenuInfoConfigToken.JoinDisk("Watchdog");

            while (!_cancelSource.IsCancellationRequested)
            {
                if (BlockageCheckEnabled == true)
                {
                    //Wait for enough time for the UI thread to respond to the check.
                    _dispatcherInvoke((Action)(() => ProcessinglatenceCheckSync()));
                    // The two waits together last the full period: with the default of 60 that is
                    // 59 seconds plus 1. The period must be at least 1 second, or the first
                    // timeout is negative.
                    Boolean abortThroughCancel = _heartbeatReset.WaitOne(TimeSpan.FromSeconds(HeartbeatFreezeCheckPeriodSec - 1));
                    if (abortThroughCancel == false)
                    {
                        abortThroughCancel = _heartbeatReset.WaitOne(TimeSpan.FromSeconds(1));
                    }

                    if (abortThroughCancel == false)
                    {
                        // Reports only if no stop was requested during the wait and checking is
                        // still enabled.
                        if (!_cancelSource.IsCancellationRequested && !_cancelationPending == true && BlockageCheckEnabled == true)
                        {
                            _onFrozenUIdetected(new UIFrozenException());
                        }
                    }
                }
                _cancelationPending = false;

                // Pauses about 5 seconds between checks, then resets the event so a late signal
                // from this cycle cannot satisfy the next one.
                _ = _heartbeatCounterChanged.WaitOne(TimeSpan.FromSeconds(BlockageCheckIntervalSec));
                _ = _heartbeatReset.Reset();
            }
        }

        private void Allocate(Boolean alsoUIstop = false)
        {
            if (_disabled == false)
            {
                // Because _disabled is static, the cancel and the event signals happen at most
                // once until ResetHeartbeatCheck clears the flag. Setting both events makes any
                // pending waits return at once, so the loop sees the cancellation and exits.
                _disabled = true;
                _cancelSource.Cancel();
                _ = _heartbeatCounterChanged.Set();
                _ = _heartbeatReset.Set();
            }
        }

        /// <summary>
        /// Triggers _reset event to save UI thread from blockage alert.
        /// </summary>
        private void ProcessinglatenceCheckSync()
        {
            _ = _heartbeatReset.Set();
        }
    }
}

namespace Seldevel.ExceptionManagement
{
    public class UIFrozenException: Exception
    {
        public UIFrozenException() : base("UI is not responding")
        {

        }
    }
}
