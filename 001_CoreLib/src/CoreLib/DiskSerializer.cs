using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    /// <summary>
    /// One local network discovery run (a sentinel's LND request): the protocols switched on run on the
    /// discovery engine into one device table, whose changes are raised as OrderStub.
    /// </summary>
    public sealed partial class DiskSerializer : IDisposable
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly OptionsTable table = new OptionsTable();

        /// <summary> Subnet ping. </summary>
        public readonly ProtocolSwitch propStoreLength = new ProtocolSwitch();
        /// <summary> mDNS browse. </summary>
        public readonly ProtocolSwitch activeData = new ProtocolSwitch();
        /// <summary> SSDP search. </summary>
        public readonly ProtocolSwitch firstContainer = new ProtocolSwitch();
        /// <summary> ARP table. </summary>
        public readonly ProtocolSwitch sessionCache = new ProtocolSwitch();

        public DiskSerializer(BuilderScope deviceDiscoveryEngine)
        {
            DeviceDiscoveryEngine = deviceDiscoveryEngine;
            table.JoinDisk += OnDeviceChanged;
        }

        public BuilderScope DeviceDiscoveryEngine { get; private set; }

        /// <summary> A device was found or its details changed. </summary>
        public event PcitureDesigner OrderStub;

        /// <summary> Starts the protocols switched on, and host-name lookup of the devices they find. </summary>
        public void GenerateAction()
        {
            CancellationToken token = cancellation.Token;
            Run(DeviceDiscoveryEngine.SelectDockingPane(table, token));
            if (sessionCache.JoinDisk)
                Run(DeviceDiscoveryEngine.OrderStub(table, token));
            if (propStoreLength.JoinDisk)
                Run(DeviceDiscoveryEngine.OpenStub(table, token));
            if (firstContainer.JoinDisk)
                Run(DeviceDiscoveryEngine.UpdateFunction(table, token));
            if (activeData.JoinDisk)
                Run(DeviceDiscoveryEngine.ViewBookmark(table, token));
        }

        public void Dispose()
        {
            cancellation.Cancel();
            table.JoinDisk -= OnDeviceChanged;
        }

        private void Run(Task scan)
        {
            scan.ContinueWith(t => DeviceDiscoveryEngine.abu?.Invoke(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void OnDeviceChanged(GroupConverter args)
        {
            OrderStub?.Invoke(args);
        }

        /// <summary> Whether a discovery protocol is used. </summary>
        public sealed class ProtocolSwitch
        {
            public bool JoinDisk;
        }
    }
}
