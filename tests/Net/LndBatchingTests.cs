using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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
using Zeroconf;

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

        /// <summary>The sweep's system ping, sent only to this machine's own address; the others time out unsent (a test pings no other host).</summary>
        private sealed class OwnAddressOnly : SubnetPing, PaneContext
        {
            Task<TreeNodeProvider> PaneContext.JoinDisk(IPAddress dstAddr, IPAddress srcAddr, byte maxTTL, byte flags, int timeout, byte[] payload, CancellationToken cancellationToken)
                => dstAddr.Equals(srcAddr) ? JoinDisk(dstAddr, srcAddr, maxTTL, flags, timeout, payload, cancellationToken) : Task.FromResult(new TreeNodeProvider(dstAddr, "TimedOut"));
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

            var found = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var scan = new DiskSerializer(new BuilderScope(() => new OwnAddressOnly(), null, () => new NoNames()));
            scan.propStoreLength.JoinDisk = true;
            scan.OrderStub += change => { if (own.Count == 0 || own.Contains(change.Item.IPString)) found.TrySetResult(change.Item.IPString); };
            scan.GenerateAction();
            if (own.Count == 0) // no such network here: the sweep has nothing to ping and reports nothing
                Assert.False(found.Task.Wait(TimeSpan.FromSeconds(5)));
            else
                Assert.Contains(await found.Task.WaitAsync(TimeSpan.FromSeconds(30)), own);
        }

        [Fact]
        public async Task Mdns_ReportsTheAnsweringDevice_WithItsInstanceName()
        {
            // a loopback "device" announcing the instance box._test._tcp of box.local, 192.0.2.77
            Seldevel.Tests.Engine.RunningService.Ip("route add 224.0.0.251/32 dev lo table local"); // the mDNS group joins on loopback: nothing goes out of the machine
            var interfaces = ZeroconfResolver.NetworkInterfaces;
            ZeroconfResolver.NetworkInterfaces = nics => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            using var announcer = new Makaretu.Dns.ServiceDiscovery(new Makaretu.Dns.MulticastService(ZeroconfResolver.NetworkInterfaces));
            announcer.Advertise(new Makaretu.Dns.ServiceProfile("box", "_test._tcp", 80, new[] { IPAddress.Parse("192.0.2.77") }));
            announcer.Mdns.Start();
            using var other = new Makaretu.Dns.ServiceDiscovery(new Makaretu.Dns.MulticastService(ZeroconfResolver.NetworkInterfaces)); // a device of a second service type
            other.Advertise(new Makaretu.Dns.ServiceProfile("lamp", "_other._tcp", 80, new[] { IPAddress.Parse("192.0.2.78") }));
            other.Mdns.Start();
            try
            {
                var found = new TaskCompletionSource<EmulatorSettings>(TaskCreationOptions.RunContinuationsAsynchronously);
                var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using var scan = new DiskSerializer(new BuilderScope(null, null, () => new NoNames()));
                scan.activeData.JoinDisk = true;
                scan.OrderStub += change => { if (change.Item.IPString == "192.0.2.78") second.TrySetResult(); else found.TrySetResult(change.Item); };
                scan.GenerateAction();
                await second.Task.WaitAsync(TimeSpan.FromSeconds(20));
                var device = await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("192.0.2.77", device.IPString);
                Assert.Equal(new[] { "mDNS" }, device.OpenStub);
                Assert.Equal(new[] { "box" }, device.GenerateAction);
            }
            finally
            {
                ZeroconfResolver.NetworkInterfaces = interfaces;
            }
        }

        // The complete entries (flags not 0x0) of this machine's ARP table now: IP -> MAC.
        private static Dictionary<string, string> ArpEntries() =>
            File.ReadAllLines("/proc/net/arp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[2] != "0x0").GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.Last()[3].ToUpperInvariant());

        [Fact]
        public async Task Arp_ReportsTheCompleteEntriesOfThisMachinesTable_WithMacAndVendor()
        {
            var expected = ArpEntries(); // may be empty: then there is nothing to report
            var engine = new BuilderScope(null, () => new ArpTable(), () => new NoNames());
            engine.RemoveAspect(); // loads the vendor table, as ImageSet does
            var vendors = await engine.JoinDisk;
            var reported = new ConcurrentDictionary<string, EmulatorSettings>();
            var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var scan = new DiskSerializer(engine);
            scan.sessionCache.JoinDisk = true;
            scan.OrderStub += change => { reported[change.Item.IPString] = change.Item; if (expected.Keys.All(reported.ContainsKey)) all.TrySetResult(); };
            if (expected.Count == 0)
                all.TrySetResult();
            scan.GenerateAction();
            await all.Task.WaitAsync(TimeSpan.FromSeconds(10));

            foreach (var (ip, mac) in expected)
            {
                Assert.Equal(new[] { "ARP" }, reported[ip].OpenStub);
                Assert.Equal(mac, reported[ip].MacAddressString);
                Assert.Equal(vendors.FindInfo(reported[ip].RemoveAspect)?.Organization ?? "", reported[ip].OrderStub);
            }
            var now = ArpEntries(); // incomplete entries are not reported
            Assert.All(reported.Keys, ip => Assert.True(expected.ContainsKey(ip) || now.ContainsKey(ip), ip));
        }
    }
}
