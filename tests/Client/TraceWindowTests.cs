using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class TraceWindowTests
    {
        [Fact]
        public async Task A_trace_window_traces_attaches_pauses_renames_and_saves()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                var window = new ActivatorEventArgs(server, connection.LicenseService, new DisplaySettings(), new GeneralSettings(), connection.TargetColumnDefs, (a, t) => a());
                await window.DisableOutline("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), true);
                Assert.Equal(IPAddress.Loopback, window.TargetIP);
                Thread.Sleep(1500);
                Assert.True(window.IsRunning);

                var attached = new ActivatorEventArgs(server, connection.LicenseService, new DisplaySettings(), new GeneralSettings(), connection.TargetColumnDefs, (a, t) => a());
                attached.UnregisterTextFile(server.GetCollectorByID(window.CollectorID));
                Assert.Equal(window.CollectorID, attached.CollectorID);

                window.EditToolbar();
                Assert.Equal(CollectorStatus.Paused, attached.Status);
                Thread.Sleep(1000);
                window.SplitAspect(window.TargetHost, "loop");
                Assert.Equal("loop", attached.ViewVector(window.TargetHost.HostID).AliasName);

                var stats = window.DetachDirectory(null, DateTime.MinValue, DateTime.MaxValue);
                Assert.True(Assert.Single(stats.Stats).GetValue(window.ColDefs.StatDefs.TotalPacketCount) >= 2);

                var pp2 = new System.IO.MemoryStream();
                await window.ResolveOutline(pp2);
                Assert.NotEqual(0, pp2.Length);
                var csv = new System.IO.MemoryStream();
                window.CleanMethod(csv, true, "utc", DateTime.MinValue.Ticks, 0);
                Assert.Contains("127.0.0.1", System.Text.Encoding.UTF8.GetString(csv.ToArray()));

                window.FormatNode();
                Assert.Equal(CollectorStatus.Running, attached.Status);
                window.ExitNetwork(true);
            }
        }

        [Fact]
        public async Task The_trace_graph_row_follows_the_samples_of_the_running_trace()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                var window = new ActivatorEventArgs(server, connection.LicenseService, new DisplaySettings(), new GeneralSettings(), connection.TargetColumnDefs, (a, t) => a());
                window.Query.TimeGraphPeriod = TimeSpan.FromMinutes(1); // the period picked in the window
                window.UnregisterTextFile(server.GetCollectorByID(server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), null, true)));
                Thread.Sleep(2000);
                window.EditToolbar();
                Thread.Sleep(500);
                var samples = Assert.Single(window.DetachDirectory(null, DateTime.MinValue, DateTime.MaxValue).Stats).GetValue(window.ColDefs.StatDefs.TotalPacketCount);
                Assert.True(samples >= 4);
                Assert.Equal(samples, Assert.Single(window.TraceGraphViewModel.ViewBookmark()).TotalPacketCount);
                window.ExitNetwork(true);
            }
        }
    }
}
