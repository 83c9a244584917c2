using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class GraphScalingTests
    {
        [Fact]
        public async Task The_trace_graph_colours_a_hop_by_its_latency_level_and_draws_its_loss_against_the_full_scale_loss()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                var display = new DisplaySettings { LostPacketPc = 60 }; // the loss drawn across the whole chart
                var window = new ActivatorEventArgs(server, connection.LicenseService, display, new GeneralSettings(), connection.TargetColumnDefs, (a, t) => a());
                await window.DisableOutline("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), true);
                Thread.Sleep(1000);
                window.EditToolbar();
                var stats = window.DetachDirectory(null, DateTime.MinValue, DateTime.MaxValue);
                var hop = (ConditionInfo)Assert.Single(stats.Stats);
                var defs = window.ColDefs.StatDefs;
                string Draw(float average) // the hop's statistics as given, drawn by the trace graph painter
                {
                    hop.SetValue(defs.Average, average);
                    hop.SetValue(defs.TotalPacketCount, 10);
                    hop.SetValue(defs.LostPacketCount, 3);
                    window.TraceGraphViewModel.Load(stats);
                    var canvas = new NGraphics.ImageCanvas(new NGraphics.Size(800, 200));
                    new DomainLoader(window.TraceGraphViewModel, window.ConcreteLoader, display).ShowPciture(canvas, new NGraphics.Size(800, 200), window.ColDefs, null);
                    var svg = new System.IO.MemoryStream();
                    canvas.GetImage().SaveAsSvg(svg);
                    return System.Text.Encoding.UTF8.GetString(svg.ToArray());
                }
                string Marker(string svg) => Regex.Match(svg, "<ellipse [^>]*fill=\"(rgb\\([^)]*\\))\" fill-opacity=\"1\"/>").Groups[1].Value;
                double Width(string svg, string rect) => double.Parse(Regex.Match(svg, "width=\"([\\d.]+)\" " + rect).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                const string chart = "height=\"22\"[^>]*fill=\"rgb\\(128,0,128\\)", loss = "height=\"17\"[^>]*fill=\"rgb\\(255,255,255\\)";

                Assert.Equal("rgb(255,0,0)", Marker(Draw(100)));   // below the warning level (200 ms)
                Assert.Equal("rgb(0,128,0)", Marker(Draw(300)));   // from warning to the critical level (500 ms)
                var drawn = Draw(600);
                Assert.Equal("rgb(0,0,255)", Marker(drawn));       // critical
                Assert.Equal(Width(drawn, chart) / 2, Width(drawn, loss)); // 3 of 10 lost: 30% of 60%, half the chart
                display.LostPacketPc = 20;
                drawn = Draw(600);
                Assert.Equal(Width(drawn, chart), Width(drawn, loss)); // past it: the whole chart
                window.ExitNetwork(true);
            }
        }
    }
}
