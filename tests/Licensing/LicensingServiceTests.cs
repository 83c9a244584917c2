using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Licensing
{
    public class LicensingServiceTests
    {
        [Fact]
        public async Task A_client_sees_Free_its_key_refused_by_the_license_server_and_the_Free_gates_apply()
        {
            using var licenseServer = new LicenseServerStandIn.LicenseServerStandIn(RunningService.FreePort());
            using var service = new RunningService(licenseServer.Url);
            var (client, server) = service.Connect();
            using (client)
            {
                // the client holds the licence service beside its ServerConnection (no remote proxy of ILicenseService exists)
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                Assert.True(connection.License.IsFreeMode());
                Assert.Equal(EntitlementSource.None, connection.License.Source);

                var refused = await connection.LicenseService.ValidateLicenseKey("PABCD-EFGH1-23456-JKLMN-PQRST", "Tester", "tester@example.org", null);
                Assert.Equal(LicenseServerStandIn.LicenseServerStandIn.RefusalMessage, refused.MessageForUser);
                Assert.Equal(InvalidReason.InvalidSignature, refused.InvalidReason);
                Assert.False(refused.Entitled);
                Assert.True(connection.License.IsFreeMode());

                string id = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), null, true);
                var collector = server.GetCollectorByID(id);
                collector.SetDynamicDnsMode(DynamicDnsMode.Off);
                Thread.Sleep(1000);
                // Free: dynamic DNS stays Auto (the alert gate with a bound alert: tests/Alerts/AlertClientTests; the trace cap: below)
                Assert.Equal(DynamicDnsMode.Auto, service.Host.Server.EnableServer(id).FreeServer());
                collector.Close(false);
            }
        }

        [Fact]
        public void In_Free_mode_the_memory_custodian_keeps_only_the_last_1000_traces_of_a_running_trace()
        {
            using var service = new RunningService();
            var server = service.Host.Server;
            var collector = server.EnableServer(server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(1), null, true));
            Assert.True(SpinWait.SpinUntil(() => { lock (collector.Entities) return collector.Entities.SampleSets.Count() > 1100; }, TimeSpan.FromSeconds(30)));

            // the custodian as the service makes it, asking the service's effective mode (Free: there is no key)
            using var stop = new CancellationTokenSource();
            using var wake = new AutoResetEvent(false);
            var custodian = new CoreLib.AspectAttribute(stop, wake, ex => throw ex, () => server.EffectiveMode(), () => new CoreLib.FunctionFactory[0]);
            lock (collector.Entities)
            {
                custodian.RemoveAspect(collector);
                Assert.Equal(1000, collector.Entities.SampleSets.Count());
                Assert.True(collector.Entities.SampleSets.DeployBitmap[0].IsStartTrace);
            }
            stop.Cancel();
            wake.Set();
            collector.Close(false);
        }
    }
}
