using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Remoting;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Server;
using Xunit;

namespace Seldevel.Tests.Engine
{
    /// <summary>The service as Main starts it, used by a client through the proxies.</summary>
    public sealed class RunningService : IDisposable
    {
        public ServiceHost Host { get; }
        public int Port { get; }
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "seldevel-test-" + Guid.NewGuid().ToString("N"));

        public RunningService(Uri licenseServer = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = ServiceHost.Start(Port, DataFolder, licenseServer);
        }

        public (BasicTcpClient, IPingServer) Connect()
        {
            RemoteHelper.Init(ConstructType.Client);
            var client = new BasicTcpClient(new APIInfo(1, 1));
            client.ConnectAsync(Port).GetAwaiter().GetResult();
            return (client, new CoreLib.ActivatorScope(client.GetSingletonServiceIDByName("IPingServer"), client));
        }

        public void Dispose() => Host.Dispose();
    }

    public class ServiceTests
    {
        [Fact]
        public void A_second_start_on_the_same_port_is_refused()
        {
            using var service = new RunningService();
            var refused = Assert.Throws<SocketException>(() => ServiceHost.Start(service.Port, service.DataFolder + "-2"));
            Assert.Equal(SocketError.AddressAlreadyInUse, refused.SocketErrorCode);
        }

        [Fact]
        public async Task A_client_traces_the_loopback_address_and_reads_its_hops_and_stats()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                string collectorID = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(500), null, true);
                var collector = server.GetCollectorByID(collectorID);
                var hops = new System.Collections.Concurrent.BlockingCollection<ITraceEventArgs>();
                collector.TraceHopEvent += args => hops.Add(args);

                Assert.True(hops.TryTake(out var first, TimeSpan.FromSeconds(20)));
                Assert.Equal(1, first.HopNumber);
                Assert.Equal(CollectorStatus.Running, collector.GetStatus());
                Assert.True(hops.TryTake(out _, TimeSpan.FromSeconds(20))); // a second sample

                var statDefs = new CoreLib.NodeStack(await server.GetAllHostStatDefs());
                var stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
                stats.SetStatDefs(statDefs);
                var target = Assert.Single(stats.Stats);
                Assert.Equal(IPAddress.Loopback, collector.GetHost(target.HostID).IPAddress);
                Assert.True(target.GetValue(statDefs.TotalPacketCount) >= 2);
                Assert.Equal(0, target.GetValue(statDefs.LostPacketCount));

                Assert.Equal(CollectorStatus.Paused, collector.Pause());
                collector.Close(false);
            }
        }
    }
}
