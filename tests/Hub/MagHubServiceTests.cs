using System;
using System.Threading;
using System.Threading.Tasks;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Controller;
using Seldevel.Settings.Server;
using Xunit;

namespace Seldevel.Tests.Hub
{
    public class MagHubServiceTests
    {
        private static int nextPort = 41000;

        // Each test talks to its own hub (the stand-in keeps one per address).
        private static string HubUrl()
        {
            return "maghub://127.0.0.1:" + Interlocked.Increment(ref nextPort) + "/?mode=magneto";
        }

        private static MagHubService Service(string configUrl, out CloudServerSettings settings, string machineID = "machine-1")
        {
            settings = new CloudServerSettings { ConfigUrl = configUrl };
            return new MagHubService(settings, () => { }, machineID);
        }

        private static async Task<MagHubService> Magneto(string hubUrl)
        {
            CloudServerSettings settings;
            var service = Service(hubUrl, out settings);
            Assert.Equal("Success", await service.UpdateMagnetoLicense("LICENSE-KEY", "controller", "machine-1"));
            service.UpdateMagHubClients();
            Assert.Equal(MagHubClientConnectionState.Connected, service.MagnetoClient.ConnectionState);
            return service;
        }

        [Fact]
        public async Task Magneto_IsRefusedWithoutLicenceOrHubUrl()
        {
            CloudServerSettings settings;
            var unconfigured = Service(null, out settings);
            Assert.Equal("NotConfigured", await unconfigured.UpdateMagnetoLicense("LICENSE-KEY", "controller", "machine-1"));

            var unlicensed = Service(HubUrl(), out settings);
            Assert.Equal("NotLicensed", await unlicensed.UpdateMagnetoLicense(null, "controller", "machine-1"));
            unlicensed.UpdateMagHubClients();
            Assert.False(settings.IsMagnetoClient);
            Assert.Null(unlicensed.MagnetoClient);
        }

        [Fact]
        public async Task SentinelConfigLink_ConnectsTheAgent()
        {
            var magneto = await Magneto(HubUrl());
            var created = await magneto.MagnetoClient.CreateSentinel("agent");
            var (ok, link) = await magneto.MagnetoClient.GetSentinelConfigLink(created.UniqueID);
            Assert.True(ok);
            Assert.Equal("Success", await magneto.TestClientConnectionConfiguration(link, "machine-2", MagHubConfigMode.Sentinel));
            Assert.Equal("InvalidConfiguration", await magneto.TestClientConnectionConfiguration(link, "machine-2", MagHubConfigMode.Magneto));

            CloudServerSettings settings;
            var sentinel = Service(link, out settings, "machine-2");
            sentinel.UpdateMagHubClients(true);

            Assert.True(settings.IsSentinelClient);
            Assert.Equal(MagHubClientConnectionState.Connected, sentinel.SentinelClient.ConnectionState);
            Assert.Equal(created.ID, sentinel.SentinelClient.SentinelID);
            Assert.True(Assert.Single(await magneto.MagnetoClient.GetClusterSentinels()).IsOnline);

            await sentinel.UnregisterSentinelClient();
            Assert.False(Assert.Single(await magneto.MagnetoClient.GetClusterSentinels()).IsOnline);
        }
    }
}
