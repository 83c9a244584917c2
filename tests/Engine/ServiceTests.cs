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
            Port = FreePort();
            Host = ServiceHost.Start(Port, DataFolder, licenseServer);
        }

        /// <summary>A loopback port free now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Runs `ip` with each argument line (as root); what is made already stays as it is.</summary>
        public static void Ip(params string[] commands)
        {
            foreach (var args in commands)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ip", args) { RedirectStandardError = true }).WaitForExit();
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
    }
}
