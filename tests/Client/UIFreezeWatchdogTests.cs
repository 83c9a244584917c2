using System;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.ExceptionManagement;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class UIFreezeWatchdogTests
    {
        [Fact]
        public async Task A_heartbeat_the_UI_thread_does_not_run_within_the_period_is_reported_as_a_frozen_UI()
        {
            int heartbeats = 0;
            var reported = new TaskCompletionSource<(UIFrozenException, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
            MenuDesigner.HeartbeatFreezeCheckPeriodSec = 2;
            try
            {
                // the UI thread answers the first heartbeat, then stalls
                MenuDesigner.RegisterUIheartbeatCounter(beat => { if (Interlocked.Increment(ref heartbeats) == 1) beat(); },
                    e => reported.TrySetResult((e, heartbeats)));
                var (frozen, beatsWhenReported) = await reported.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Assert.Equal("UI is not responding", frozen.Message);
                Assert.Equal(2, beatsWhenReported); // the answered heartbeat was not reported
            }
            finally
            {
                MenuDesigner.ResetHeartbeatCheck();
                MenuDesigner.HeartbeatFreezeCheckPeriodSec = 60;
            }
        }
    }
}
