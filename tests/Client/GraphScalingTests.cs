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
        /// <summary> Answers an interface's calls by name (the rest: default values). </summary>
        public class Answering : DispatchProxy
        {
            public Func<string, object[], object> Answer;
            protected override object Invoke(MethodInfo method, object[] args)
            {
                var result = Answer?.Invoke(method.Name, args);
                return result ?? (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
            }
            public static T Of<T>(Func<string, object[], object> answer)
            {
                var proxy = Create<T, Answering>();
                ((Answering)(object)proxy).Answer = answer;
                return proxy;
            }
        }

        /// <summary> A trace window as far as its time graphs use it: the display settings and the time graph period. </summary>
        class Window : ControlLoader
        {
            public Window(DisplaySettings display) : base(null, display, new GeneralSettings()) { }
            public override string GetSettingsDirectory() => null;
            public override void Open(string settingsFile) { }
            public override TimeSpan GetUpdateTime() => TimeSpan.Zero;
            public override void SetUpdateTime(TimeSpan time) { }
            public override DomainEditor ConcreteLoader { get; protected set; }
        }

        [Fact]
        public void The_time_graph_latency_axis_is_tidy_grows_at_once_shrinks_past_15_percent_and_is_own_shared_or_fixed()
        {
            // a collector whose samples in any period have the latency the test sets for the host
            var latency = new Dictionary<int, float>();
            var collector = Answering.Of<ICollector>((name, a) => name switch
            {
                "GetHostEvents" => Answering.Of<IHostEvents>(null),
                "GetStatus" => CollectorStatus.Paused,
                "GetDataPointBuckets" => new AddinStack(Enumerable.Range(0, (int)((((DateTime)a[2]) - (DateTime)a[1]).Ticks / (long)a[3]))
                    .Select(u => (IDataPointBucket)new ToolbarFactory { UnitNumber = u, Period = (long)a[3], AverageLatency = latency[(int)a[0]], FirstLatency = latency[(int)a[0]], LatencyCount = 1 }).ToList()),
                _ => null
            });
            var display = new DisplaySettings { ScaleSampleTimesMS = -1 };
            var window = new Window(display);
            window.Query.TimeGraphPeriod = TimeSpan.FromMinutes(10);
            var graphs = new DomainEditor(Answering.Of<IPingServer>((name, a) => name == "GetCollectorByID" ? collector : null), window, false, LicenseStatusMode.Free);
            var near = graphs.ReplaceVector(new WindowList(1, "near", IPAddress.Loopback), "c");
            var far = graphs.ReplaceVector(new WindowList(2, "far", IPAddress.Loopback), "c");
            near.HopNumber = 1;
            far.HopNumber = 2;
            var time = DateTime.UtcNow;
            float Draw(MethodQueue graph, float ms) // a newer trace of that latency, then the graph drawn as the painter does
            {
                latency[graph.Host.HostID] = ms;
                time = time.AddDays(1);
                graph.PlotPointCount = 100;
                graph.MostRecentTime = time;
                graph.ViewRightTime = time;
                graph.DeployBitmap(true);
                graph.OpenPlugin();
                return graph.CleanXmlFile();
            }

            Assert.Equal(0.13f, Draw(far, 0.123f)); // tidy rounding: hundredths below 0.2 ms,
            Assert.Equal(3.3f, Draw(far, 3.21f));   // tenths below 4,
            Assert.Equal(8f, Draw(far, 7.2f));      // whole ms below 10,
            Assert.Equal(70f, Draw(far, 55f));      // else the next ten up plus ten; the axis grows at once
            Assert.Equal(70f, Draw(far, 45f));      // 60 would be 14% lower: kept
            Assert.Equal(50f, Draw(far, 35f));      // 50 is 29% lower: shrinks

            Assert.Equal(100f, Draw(near, 85f));    // each graph its own axis
            display.ScaleSampleTimesMS = -2;        // one axis for all: the farthest hop's
            Assert.Equal(50f, near.CleanXmlFile());
            display.ScaleSampleTimesMS = 200;       // a fixed axis
            Assert.Equal(200f, near.CleanXmlFile());
            Assert.Equal(200f, far.CleanXmlFile());
        }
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
