using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Pp2
{
    public class Pp2ServiceTests
    {
        // a loopback trace of a few samples, paused (a trace under way when paused still completes)
        internal static ICollector TracedAndPaused(IPingServer server)
        {
            var traced = server.GetCollectorByID(server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), null, true));
            Thread.Sleep(1500);
            traced.Pause();
            Thread.Sleep(1000);
            return traced;
        }

        static int TotalSamples(IPingServer server, ICollector collector, out int hostID)
        {
            var statDefs = new CoreLib.NodeStack(server.GetAllHostStatDefs().GetAwaiter().GetResult());
            var stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
            stats.SetStatDefs(statDefs);
            var target = Assert.Single(stats.Stats);
            hostID = target.HostID;
            return (int)target.GetValue(statDefs.TotalPacketCount);
        }

        [Fact]
        public async Task A_client_saves_a_trace_to_pp2_loads_it_back_as_a_session_and_reads_it_as_csv()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var traced = TracedAndPaused(server);
                int samples = TotalSamples(server, traced, out int hostID);
                Assert.True(samples >= 2);

                var wide = traced.GetCsvString(true, "utc", DateTime.MinValue.Ticks, 0);
                var narrow = traced.GetCsvString(false, "u", DateTime.MinValue.Ticks, 0);
                Assert.Contains("127.0.0.1", wide);
                Assert.Contains(DateTime.UtcNow.ToString("yyyy-MM-dd"), wide);
                Assert.Contains("127.0.0.1", narrow);
                Assert.NotEqual(wide, narrow);

                traced.UpdateComment(new CoreLib.SelectionHelper(DateTime.UtcNow.AddSeconds(-2), "saved with the file"), Seldevel.Model.CommentAction.Create);
                byte[] pp2 = await server.SavePP2(traced.CollectorID, default, default, -1, null);
                Assert.NotEmpty(pp2);

                var progress = server.CreateProgressInfo();
                string loadedID = await server.LoadPP2(pp2, progress.LoaderID, -1, false, null, null);
                var loaded = server.GetCollectorByID(loadedID);
                Assert.NotEqual(traced.SessionID, loaded.SessionID);
                Assert.Equal(IPAddress.Loopback, loaded.GetTargetHost().IPAddress);
                Assert.Equal(samples, TotalSamples(server, loaded, out _));
                Assert.Equal("saved with the file", Assert.Single(loaded.GetComments()).Contents);
                // the file keeps latencies in whole milliseconds: the same rows, rounded
                Assert.Equal(narrow.Split('\n').Length, loaded.GetCsvString(false, "u", DateTime.MinValue.Ticks, 0).Split('\n').Length);
            }
        }

        /// <summary>The product info of another machine: its machine ID differs.</summary>
        private class AnotherMachine : CoreLib.PageLoader, CoreLib.FunctionManager
        {
            string CoreLib.FunctionManager.Allocate => "another-machine";
        }

        [Fact]
        public async Task In_Free_mode_a_pp2_is_bound_to_the_services_machine_whatever_licence_the_client_holds()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var traced = TracedAndPaused(server);
                Seldevel.Licensing.RemoteLicense clients = (CoreLib.AssistantFactory)service.Host.License.GetCurrent();
                clients.EffectiveMode = Seldevel.Licensing.LicenseStatusMode.Professional;
                clients.MachineID = "the-clients-machine";
                byte[] here = await server.SavePP2(traced.CollectorID, default, default, -1, clients);
                var thisMachine = CoreLib.FormFactory.ProductInfo;
                CoreLib.FormFactory.RemoveAspect(new AnotherMachine()); // the file is written on another machine
                byte[] elsewhere;
                try { elsewhere = await server.SavePP2(traced.CollectorID, default, default, -1, clients); }
                finally { CoreLib.FormFactory.RemoveAspect(thisMachine); }

                Assert.NotNull(await server.LoadPP2(here, server.CreateProgressInfo().LoaderID, -1, false, null, null));
                var refused = await Assert.ThrowsAnyAsync<Exception>(() => server.LoadPP2(elsewhere, server.CreateProgressInfo().LoaderID, -1, false, null, null));
                Assert.Contains(Seldevel.ImportExport.CrcValidationFailedException.ToCrcExceptionMessage(true), refused.Message);
            }
        }
    }
}
