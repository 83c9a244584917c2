/*
 * Runs one network device discovery for a request and streams the devices it finds back through
 * the client. The constructor starts a 20-second idle timer and waits for the discovery engine's
 * vendor lookup task before starting the scanner. Devices then flow from the scanner's event
 * through an Rx pipeline that batches them every 500 ms, drops repeated IPs and posts them.
 * Dispose cancels a token whose callback tears down the subscription, the scanner and the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MacAddressVendorLookup;
using MagHubClient;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace CoreLib
{
    internal class ImageSet : IDisposable
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly LndRequestMessage request;
        private readonly DiskSerializer scanner;
        private readonly SentinelClient client;
        private IDisposable idleTimer;

        public ImageSet(LndRequestMessage request, SentinelClient client, DiskSerializer scanner)
        {
            this.request = request;
            this.client = client;
            this.scanner = scanner;
            OrderStub();
            this.scanner.DeviceDiscoveryEngine.RemoveAspect();

            // ContinueWith runs StartDiscovery once the lookup task has finished, whatever its
            // outcome.
            this.scanner.DeviceDiscoveryEngine.JoinDisk.ContinueWith(this.OnVendorLookupReady);
        }

        public event Action JoinDisk;

        private void StartDiscovery()
        {
            this.scanner.sessionCache.JoinDisk = this.request.UseProtocolArp;
            this.scanner.propStoreLength.JoinDisk = this.request.UseProtocolSubnetPing;
            this.scanner.firstContainer.JoinDisk = this.request.UseProtocolSsdp;
            this.scanner.activeData.JoinDisk = this.request.UseProtocolZeroconf;


            // FromEvent attaches to the scanner's device event only when subscribed and detaches
            // on dispose, through the two handler methods.
            IDisposable subscription =
                Observable.FromEvent<PcitureDesigner, GroupConverter>(this.AddDeviceHandler, this.RemoveDeviceHandler)
                    .Select(i => new LndDeviceData()
                    {
                        IP = i.Item.IPString,
                        Hostname = i.Item.OpenStore,
                        MacAddress = i.Item.MacAddressString,
                        MacVendorInfo = i.Item.OrderStub,
                        ResponseLatency = i.Item.UpdateFunction,
                        Descriptions = i.Item.GenerateAction?.ToArray(),
                        DiscoveryProtocols = i.Item.OpenStub?.ToArray()
                    })
                    .Buffer(TimeSpan.FromMilliseconds(500))
                    .Subscribe(this.OnDevicesBuffered);


            this.scanner.GenerateAction();
            // If Dispose has already run, Register invokes the teardown immediately on this
            // thread, so a discovery that starts after cancellation is stopped straight away.
            CancellationTokenRegistration registration = this.cancellation.Token.Register(() =>
            {
                subscription.Dispose();
                this.scanner.Dispose();
                this.idleTimer?.Dispose();
            });
        }

        private void SendDevices(LndDeviceData[] devices)
        {
            this.client?.PostOutboundMessage(new LndDataMessage()
                    {
                        SentinelID = this.client.SentinelID,
                        LndDevices = devices,
                        MagnetoUniqueID = this.request.MagnetoUniqueID,
                        RequestGuid = this.request.RequestGuid
                    });
        }

        /// <summary>
        /// Restarts the one-shot idle countdown by disposing the old timer so it cannot fire. The
        /// JoinDisk event is raised 20 seconds after the last call.
        /// </summary>
        public void OrderStub()
        {
            IDisposable previous = this.idleTimer;

            previous?.Dispose();

            this.idleTimer = Observable.Timer(TimeSpan.FromSeconds(20)).Subscribe(this.OnIdleTimeout);
        }

        public void Dispose()
        {
            this.cancellation.Cancel();
        }

        private void OnVendorLookupReady(Task<AddressMatcher> lookupTask)
        {
            StartDiscovery();
        }

        private void AddDeviceHandler(PcitureDesigner handler)
        {
            this.scanner.OrderStub += handler;
        }

        private void RemoveDeviceHandler(PcitureDesigner handler)
        {
            this.scanner.OrderStub -= handler;
        }

        private void OnDevicesBuffered(IList<LndDeviceData> devices)
        {
            if (devices.Any())
            {
                LndDeviceData[] unique = devices.GroupBy(i => i.IP).Select(g => g.Last()).ToArray();
                SendDevices(unique);
            }
        }

        private void OnIdleTimeout(long tick)
        {
            Action handler = this.JoinDisk;
            handler?.Invoke();
        }
    }
}
