using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using NGraphics;
using Seldevel.Controller;
using Seldevel.Settings;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class TraceGraphImageTests
    {
        [Fact]
        public async Task The_trace_graph_of_a_host_is_drawn_to_an_svg_image_showing_its_hops()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                var display = new DisplaySettings { ShowJitterGraphs = true, JitterHideHeight = 0 };
                var window = new ActivatorEventArgs(server, connection.LicenseService, display, new GeneralSettings(), connection.TargetColumnDefs, (a, t) => a());
                await window.DisableOutline("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), true);
                Thread.Sleep(1500);
                window.EditToolbar();
                window.Query.TimeGraphPeriod = TimeSpan.FromMinutes(1); // the period picked in the window
                var graph = window.SortTemplate(window.TargetHost);
                Assert.False(graph.IsJitterEnabled()); // Free: no jitter graph even when the settings ask for it
                graph.UpdateOptions(); // the time graph's "go to newest": live scrolling, the focus follows the newest trace

                ImageCanvas canvas = null;
                new DomainLoader(window.TraceGraphViewModel, window.ConcreteLoader, display)
                    .InsertEmulator(800, 120, window.ColDefs, null, (w, h) => canvas = new ImageCanvas(new Size(w, h)));
                var svg = new System.IO.MemoryStream();
                canvas.GetImage().SaveAsSvg(svg);
                var text = System.Text.Encoding.UTF8.GetString(svg.ToArray());
                Assert.StartsWith("<svg", text.TrimStart());
                Assert.True(text.Split(">127.0.0.1<").Length >= 3); // in the header and on the hop's row
                Assert.DoesNotContain(DateTime.MinValue.ToLocalTime().ToString("g"), text); // the header's focus period is set
                window.ExitNetwork(true);
            }
        }
    }
}
