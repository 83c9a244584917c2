using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using MagHubClient;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Controller;
using Seldevel.Settings.Server;
using Xunit;

namespace Seldevel.Tests.Net
{
    public class LndBatchingTests
    {
        private sealed class NoNames : MemoryEditor
        {
            public string[] JoinDisk(IPAddress ip, bool enabled) { return new string[0]; }
            public void Dispose() { }
        }

        // A loopback "device" answering every SSDP search, twice (the same device).
        internal static UdpClient SsdpResponder()
        {
            var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Task.Run(async () =>
            {
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nSERVER: test/1.0 UPnP/1.0\r\nUSN: uuid:1\r\n\r\n");
                try
                {
                    while (true)
                    {
                        var search = await responder.ReceiveAsync();
                        await responder.SendAsync(answer, answer.Length, search.RemoteEndPoint);
                        await responder.SendAsync(answer, answer.Length, search.RemoteEndPoint);
                    }
                }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
            });
            return responder;
        }

        [Fact]
        public async Task SsdpDevices_AreBatchedIntoOneLndDataMessage_PerDeviceOnce()
        {
            using var responder = SsdpResponder();
            SsdpRadar.FinderService.SearchEndPoint = (IPEndPoint)responder.Client.LocalEndPoint;

            var magneto = new MagHubService(new CloudServerSettings { ConfigUrl = "maghub://127.0.0.1:42901/?mode=magneto" }, () => { }, "machine-1");
            Assert.Equal("Success", await magneto.UpdateMagnetoLicense("LICENSE-KEY", "controller", "machine-1"));
            magneto.UpdateMagHubClients();
            var created = await magneto.MagnetoClient.CreateSentinel("agent");
            var (_, link) = await magneto.MagnetoClient.GetSentinelConfigLink(created.UniqueID);
            var sentinel = new MagHubService(new CloudServerSettings { ConfigUrl = link }, () => { }, "machine-2");
            sentinel.UpdateMagHubClients(true);

            ImageSet scan = null;
            sentinel.LndRequestReceived += request =>
                scan = new ImageSet(request, sentinel.SentinelClient, new DiskSerializer(new BuilderScope(null, null, () => new NoNames())));
            var data = new TaskCompletionSource<LndDataMessage>();
            magneto.LndDataReceived += m => data.TrySetResult(m);

            var guid = Guid.NewGuid().ToString();
            await magneto.MagnetoClient.SendMessageWithExpectedResponse<LndRequestAcceptedMessage>(
                new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token,
                new LndRequestMessage { SentinelID = created.ID, MagnetoUniqueID = magneto.MagnetoClient.MagnetoUniqueID, RequestGuid = guid, UseProtocolSsdp = true },
                m => m.RequestGuid == guid);

            var batch = await data.Task.WaitAsync(TimeSpan.FromSeconds(10));
            scan?.Dispose();
            Assert.Equal(guid, batch.RequestGuid);
            var device = Assert.Single(batch.LndDevices);
            Assert.Equal("127.0.0.1", device.IP);
            Assert.Contains("SSDP", device.DiscoveryProtocols);
            Assert.Contains("test/1.0 UPnP/1.0", device.Descriptions);
        }

        [Fact]
        public async Task SubnetPing_FindsThisMachinesOwnAddress()
        {
            // the addresses of the networks the sweep covers (up, not loopback, with an IPv4 gateway)
            var own = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList();
            if (own.Count == 0)
                return; // no such network here: the sweep has nothing to ping

            var found = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var scan = new DiskSerializer(new BuilderScope(() => new SubnetPing(), null, () => new NoNames()));
            scan.propStoreLength.JoinDisk = true;
            scan.OrderStub += change => { if (own.Contains(change.Item.IPString)) found.TrySetResult(change.Item.IPString); };
            scan.GenerateAction();
            Assert.Contains(await found.Task.WaitAsync(TimeSpan.FromSeconds(30)), own);
        }
    }
}
