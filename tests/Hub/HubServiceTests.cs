using System;
using System.Linq;
using System.Threading.Tasks;
using MagHubClient;
using Seldevel.Controller;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Hub
{
    public class HubServiceTests
    {
        // A Magneto controller service and a Sentinel agent service joined at the hub stand-in; gives the sentinel's hub ID.
        private static async Task<long> JoinSentinel(RunningService magneto, IPingServer toMagneto, IPingServer toSentinel, string hubUrl)
        {
            toMagneto.UseMagHubConfigUrl(hubUrl, true);
            Assert.Equal("Success", await magneto.Host.Server.ReplaceControl.UpdateMagnetoLicense("LICENSE-KEY", "controller", "machine-1"));
            magneto.Host.Server.ReplaceControl.UpdateMagHubClients();
            var created = await toMagneto.CreateSentinel("agent");
            toSentinel.UseMagHubConfigUrl(await toMagneto.GetSentinelConfigLink(created.UniqueID), false);
            Assert.True((await toMagneto.GetSentinelInfo(created.ID)).Info.IsOnline);
            return created.ID;
        }

        [Fact]
        public async Task A_client_runs_local_network_discovery_on_a_sentinel_service_and_stops_it()
        {
            using var responder = Seldevel.Tests.Net.LndBatchingTests.SsdpResponder();
            var searched = SsdpRadar.FinderService.SearchEndPoint;
            using var restore = System.Reactive.Disposables.Disposable.Create(() => SsdpRadar.FinderService.SearchEndPoint = searched);
            SsdpRadar.FinderService.SearchEndPoint = (System.Net.IPEndPoint)responder.Client.LocalEndPoint;
            using var magneto = new RunningService();
            using var sentinel = new RunningService();
            var (client, toMagneto) = magneto.Connect();
            var (sentinelClient, toSentinel) = sentinel.Connect();
            using (client)
            using (sentinelClient)
            {
                long sentinelID = await JoinSentinel(magneto, toMagneto, toSentinel, "maghub://127.0.0.1:43102/?mode=magneto");
                var found = new TaskCompletionSource<ISentinelLndDeviceDataArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                toMagneto.SentinelLndDeviceDataReceived += args => found.TrySetResult(args);

                string guid = Guid.NewGuid().ToString();
                Assert.True(await toMagneto.StartLndOnSentinel(sentinelID, guid, false, true, false, false));
                var device = await found.Task.WaitAsync(TimeSpan.FromSeconds(15));
                Assert.Equal(sentinelID, device.SentinelID);
                Assert.Equal("127.0.0.1", device.IP);
                Assert.Equal("localhost", device.Hostname); // the name lookup Main gives the discovery
                Assert.Contains("SSDP", device.DiscoveryProtocols);
                Assert.True(await toMagneto.StopLndOnSentinel(sentinelID, guid));

                // no controller: refused
                toMagneto.DisableController();
                await Assert.ThrowsAnyAsync<Exception>(() => toMagneto.StartLndOnSentinel(sentinelID, guid, true, false, false, false));
            }
        }

        [Fact]
        public async Task A_client_runs_a_trace_on_a_sentinel_service_and_reads_its_data_on_the_controller()
        {
            using var magneto = new RunningService();
            using var sentinel = new RunningService();
            var (client, toMagneto) = magneto.Connect();
            var (sentinelClient, toSentinel) = sentinel.Connect();
            using (client)
            using (sentinelClient)
            {
                long sentinelID = await JoinSentinel(magneto, toMagneto, toSentinel, "maghub://127.0.0.1:43103/?mode=magneto");
                string collectorID = await toMagneto.CreateNewTraceOnSentinel("127.0.0.1", toMagneto.GetDefaultConfigID(), TimeSpan.FromMilliseconds(500), sentinelID, false);
                var collector = toMagneto.GetCollectorByID(collectorID);
                var hops = new System.Collections.Concurrent.BlockingCollection<Seldevel.Model.ITraceEventArgs>();
                collector.TraceHopEvent += args => hops.Add(args);
                var onSentinel = Assert.Single(sentinel.Host.Server.DisconnectComponent());

                // the hops and samples the sentinel traced, on the controller
                Assert.True(hops.TryTake(out var hop, TimeSpan.FromSeconds(20)));
                Assert.Equal(1, hop.HopNumber);
                Assert.True(hop.TraceComplete);
                var statDefs = new CoreLib.NodeStack(await toMagneto.GetAllHostStatDefs());
                var stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
                stats.SetStatDefs(statDefs);
                var target = Assert.Single(stats.Stats);
                Assert.Equal(System.Net.IPAddress.Loopback, collector.GetHost(target.HostID).IPAddress);
                Assert.True(target.GetValue(statDefs.TotalPacketCount) >= 1);
                Assert.Equal(0, target.GetValue(statDefs.LostPacketCount));

                // interval, pause and close reach the sentinel
                collector.SetTraceInterval(TimeSpan.FromSeconds(2));
                Assert.Equal(CollectorStatus.Paused, collector.Pause());
                for (int i = 0; i < 50 && onSentinel.GetStatus() != CollectorStatus.Paused; i++)
                    await Task.Delay(100);
                Assert.Equal(CollectorStatus.Paused, onSentinel.GetStatus());
                collector.Close(false);
                for (int i = 0; i < 50 && (await toSentinel.GetSentinelConnectionInfo()).OpenSentinelSessions > 0; i++)
                    await Task.Delay(100);
                Assert.Equal(TimeSpan.FromSeconds(2), onSentinel.GetTraceInterval());
                Assert.Equal(CollectorStatus.Closed, onSentinel.GetStatus());
                Assert.Equal(0, (await toMagneto.GetSentinelInfo(sentinelID)).AssociatedSessions);
            }
        }

        [Fact]
        public async Task A_client_configures_the_hub_and_manages_sentinels_through_the_service()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                string hubUrl = "maghub://127.0.0.1:43101/?mode=magneto";
                Assert.Equal("The hub knows no Magneto controller .", await server.TestMagnetoConfiguration(hubUrl)); // no controller registered yet
                Assert.Equal("InvalidConfiguration", await server.TestSentinelConfiguration(hubUrl));
                server.UseMagHubConfigUrl(hubUrl, true);
                Assert.False(await server.IsMagnetoEnabledAsync());
                Assert.Empty(await server.GetSentinels());
                await Assert.ThrowsAnyAsync<Exception>(() => server.DeleteSentinel("x")); // no controller
                await Assert.ThrowsAnyAsync<Exception>(() => server.GetSentinelConfigLink("x"));

                // Free mode: the licence check refuses the controller
                Assert.Equal("NotLicensed", await server.EnableMagnetoFromLicense("controller"));
                Assert.False(await server.IsMagnetoEnabledAsync());

                // the hub side registers the controller with a licence key (the stand-in licence server grants none)
                Assert.Equal("Success", await service.Host.Server.ReplaceControl.UpdateMagnetoLicense("LICENSE-KEY", "controller", "machine-1"));
                service.Host.Server.ReplaceControl.UpdateMagHubClients();
                Assert.True(await server.IsMagnetoEnabledAsync());
                Assert.Equal(MagHubClientConnectionState.Connected, (await server.GetMagnetoConnectionInfo()).ConnectionState);
                Assert.Equal("Success", await server.TestMagnetoConfiguration(service.Host.Server.SettingStorage.GetCloudSettings().ConfigUrl));

                var created = await server.CreateSentinel("branch office");
                Assert.Equal("branch office", Assert.Single(await server.GetSentinels()).Name);
                var info = await server.GetSentinelInfo(created.ID);
                Assert.Equal(created.UniqueID, info.Info.UniqueID);
                string link = await server.GetSentinelConfigLink(created.UniqueID);
                Assert.Equal("Success", await server.TestSentinelConfiguration(link));
                Assert.Contains("user@example.org", await server.SendSentinelMagicLink(created.UniqueID, "user@example.org"));
                string autoLink = await server.GetAutoSentinelConfigLink();
                Assert.Contains("user@example.org", await server.SendSentinelAutoConfigLink("user@example.org"));

                // unknown sentinel
                await Assert.ThrowsAnyAsync<Exception>(() => server.GetSentinelConfigLink("no-such-sentinel"));
                await Assert.ThrowsAnyAsync<Exception>(() => server.DeleteSentinel("no-such-sentinel"));
                await Assert.ThrowsAnyAsync<Exception>(() => server.GetSentinelInfo(987654));

                await server.DeleteSentinel(created.UniqueID);
                Assert.Empty(await server.GetSentinels());

                server.DisableController();
                Assert.False(await server.IsMagnetoEnabledAsync());
                Assert.Null(service.Host.Server.ReplaceControl.MagnetoClient);

                // the agent role from the auto link (the first sentinel is deleted), then off
                Assert.False(await server.IsSentinelEnabled());
                server.UseMagHubConfigUrl(autoLink, false);
                Assert.True(await server.IsSentinelEnabled());
                Assert.Equal(MagHubClientConnectionState.Connected, (await server.GetSentinelConnectionInfo()).ConnectionState);
                await server.DisableLocalAgent();
                Assert.False(await server.IsSentinelEnabled());
                Assert.Null(service.Host.Server.ReplaceControl.SentinelClient);
            }
        }
    }
}
