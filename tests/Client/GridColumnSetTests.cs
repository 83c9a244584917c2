using System;
using System.Linq;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Settings;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class GridColumnSetTests
    {
        [Fact]
        public async Task The_target_and_summary_column_sets_are_built_at_connection_with_the_service_stat_defs()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);

                var target = connection.TargetColumnDefs.Select(c => c.Name).ToList();
                var summary = connection.SummaryColumnDefs.Select(c => c.Name).ToList();
                Assert.Equal("Hop", target.First());
                Assert.Equal("Graph", target.Last());
                Assert.Contains("Source", target); // target-grid only
                Assert.DoesNotContain("Source", summary);
                Assert.DoesNotContain(connection.TargetColumnDefs, c => c is ControlQueue); // the Pro jitter column: not in Free
                Assert.Same(connection.AllStatDefs, connection.TargetColumnDefs.StatDefs);
                Assert.NotNull(connection.SummaryColumnDefs.StatDefs.TotalPacketCount);
            }
        }

        [Fact]
        public async Task The_min_max_and_jitter_cells_of_a_trace_window_show_the_trace_stats()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                var window = new ActivatorEventArgs(server, connection.LicenseService, new DisplaySettings(), new GeneralSettings(), connection.TargetColumnDefs, (a, t) => a());
                window.Query.TimeGraphPeriod = TimeSpan.FromMinutes(1);
                window.UnregisterTextFile(Pp2.Pp2ServiceTests.TracedAndPaused(server));
                var row = Assert.Single(window.TraceGraphViewModel.ViewBookmark());
                var stat = Assert.Single(window.DetachDirectory(null, DateTime.MinValue, DateTime.MaxValue).Stats);
                var defs = window.ColDefs.StatDefs;
                foreach (var (name, def) in new[] { ("Min", defs.Minimum), ("Max", defs.Maximum), ("Jit", defs.Jitter) })
                {
                    var column = (ImageService)window.ColDefs.First(c => c.Name == name);
                    Assert.Equal(column.UpdateFunction(stat.GetValue(def)), column.RemoveAspect(row));
                }
                var loss = (ImageService)window.ColDefs.First(c => c.Name == "Packet Loss");
                Assert.Equal(loss.UpdateFunction(0f), loss.RemoveAspect(row)); // sent packets, none lost
            }
        }
    }
}
