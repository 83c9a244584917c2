/*
 * Feeds hosts found on the local network into an OptionsTable through five long-running scans: ARP
 * entries, reverse host-name lookups, SSDP devices, mDNS hosts and a subnet probe. RemoveAspect
 * loads a MAC vendor dictionary that labels ARP entries. Each scan turns its CancellationToken
 * into a cancelled TaskCompletionSource held by a small state object, then races a dataflow
 * block's OutputAvailableAsync against that task. It hands each received item to the table
 * together with per-item Create and Update callbacks. The ARP, SSDP, mDNS and subnet scans wait
 * one second and restart with a fresh producer whenever their buffer completes.
 */
using MacAddressVendorLookup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Seldevel.NetworkDiscovery;
using Zeroconf;

namespace CoreLib
{
    public class BuilderScope
    {
        /// <summary>
        /// Static, so the vendor dictionary is loaded at most once per process and every
        /// BuilderScope instance awaits the same task.
        /// </summary>
        private static TaskCompletionSource<AddressMatcher> vendorMatcherSource;

        /// <summary>
        /// Set by RemoveAspect once the shared dictionary is ready; stays null until then, and
        /// OrderStub tolerates that.
        /// </summary>
        AddressMatcher macAddressMatcher;
        /// <summary>
        /// Parsed once and compared in OrderStub so that loopback entries from the ARP source never
        /// reach the table.
        /// </summary>
        private readonly static IPAddress LoopbackV4 = IPAddress.Parse("127.0.0.1");
        private readonly static IPAddress LoopbackV6 = IPAddress.Parse("::1");

        private Func<PaneContext> paneContextFactory;
        private Func<NetworkSet> networkSetFactory;
        private Func<MemoryEditor> memoryEditorFactory;

        public BuilderScope(Func<PaneContext> paneContextFactory, Func<NetworkSet> networkSetFactory, Func<MemoryEditor> memoryEditorFactory)
        {
            this.paneContextFactory = paneContextFactory;
            this.networkSetFactory = networkSetFactory;
            this.memoryEditorFactory = memoryEditorFactory;
        }

        /// <summary>
        /// Only usable after RemoveAspect has created the shared source; before that the static
        /// field is still null.
        /// </summary>
        public Task<AddressMatcher> JoinDisk { get { return vendorMatcherSource.Task; } }

        public AddressMatcher MacAddressMatcher { get { return macAddressMatcher; } set { macAddressMatcher = value; } }

        /// <summary>
        /// Receives exceptions from RemoveAspect directly and, through ReportError, from background
        /// producers; null means errors are dropped.
        /// </summary>
        public Action<Exception> abu;

        /// <summary>
        /// Being async void, callers cannot await this method, so every failure is routed to abu
        /// instead of being thrown. The first call creates the shared source and loads the
        /// dictionary; later calls, even from other instances, only await the same task and copy
        /// its result.
        /// </summary>
        public async void RemoveAspect()
        {
            try
            {
                // Don't restart the dictionary scan if it's already queued or completed.
                if (vendorMatcherSource == null)
                {
                    vendorMatcherSource = new TaskCompletionSource<AddressMatcher>();

                    var reader = new MacVendorBinaryReader();
                    using (var dictionaryStream = await ManufBinResource.GetStream())
                    {
                        await reader.Init(dictionaryStream);
                        // TrySetResult returns false instead of throwing if the source was already
                        // completed.
                        bool completed = vendorMatcherSource.TrySetResult(new AddressMatcher(reader));
                    }
                }
                // Wait until the queued or already completed data is available.
                MacAddressMatcher = await vendorMatcherSource.Task;
            }
            catch (Exception e)
            {
                abu?.Invoke(e);
            }
        }

        /// <summary>
        /// Cancellation, disposal and socket errors are expected when a scan stops or the network
        /// changes, so they are swallowed. Any other exception, including a null one, is forwarded
        /// to abu.
        /// </summary>
        private void ReportError(Exception exception) {
            Exception e = exception;
            if (e != null && (e is OperationCanceledException || e is ObjectDisposedException || e is System.Net.Sockets.SocketException)) {
                return;
            }

            this.abu?.Invoke(exception);
        }

        /// <summary>
        /// ARP scan: each round enumerates the network set on a pool thread, drains the buffer,
        /// then pauses one second before the next round. It runs until the token is cancelled.
        /// </summary>
        public async Task OrderStub(OptionsTable table, CancellationToken token)
        {
            ArpScanState state = new ArpScanState();
            state.Owner = this;
            state.Cancelled = new TaskCompletionSource<object>();
            // Register runs Cancel at once if the token is already cancelled, so the WhenAny below
            // can never wait forever on a cancelled token.
            token.Register(new Action(state.Cancel));

            while (!token.IsCancellationRequested)
            {
                ArpReader reader = new ArpReader();
                reader.State = state;
                reader.Buffer = new BufferBlock<ResourceSet>();
                // The reader task is handed to Utils.FormContextConfigToken.Allocate with
                // ReportError as its error callback, so a failing enumeration does not stop this
                // loop.
                _ = Utils.FormContextConfigToken.Allocate(Task.Run(new Action(reader.Read)), new Action<Exception>(this.ReportError));
                while (!token.IsCancellationRequested)
                {
                    ArpEntry entry = new ArpEntry();
                    Task<bool> available = reader.Buffer.OutputAvailableAsync();
                    // Racing against the cancellation task wakes the loop as soon as the token
                    // fires, even if the reader never posts or completes.
                    Task finished = await Task.WhenAny(available, reader.State.Cancelled.Task);
                    if (finished == reader.State.Cancelled.Task)
                    {
                        // Breaking here leads to the outer loop, which sees the cancelled token
                        // and ends the method.
                        break;
                    }
                    // False means the reader called Complete and the buffer is drained; the round
                    // ends and the outer loop starts a new reader after the delay.
                    if (!await available)
                    {
                        break;
                    }
                    ResourceSet resourceSet = await reader.Buffer.ReceiveAsync();
                    entry.Entry = resourceSet;
                    if (!entry.Entry.IP.Equals(BuilderScope.LoopbackV4))
                    {
                        if (!entry.Entry.IP.Equals(BuilderScope.LoopbackV6))
                        {
                            // If the dictionary has not finished loading, or the MAC has no match,
                            // the organisation is null and an empty string is passed instead.
                            entry.Vendor = Utils.DialogTokenConfigToken.JoinDisk(this.MacAddressMatcher?.FindInfo(entry.Entry.MacAddress)?.Organization ?? string.Empty);
                            // The table receives the address, a factory for a new record and an
                            // updater for an existing one; both read this entry's fields.
                            table.RemoveAspect(entry.Entry.IP, new Func<EmulatorSettings>(entry.Create), new Func<EmulatorSettings, bool>(entry.Update), 0L);
                            entry = null;
                        }
                    }
                }
                if (!token.IsCancellationRequested)
                {
                    await Task.Delay(1000);
                }
                reader = null;
            }
        }

        /// <summary>
        /// Nested so that the reader can reach the owner's private networkSetFactory through Owner.
        /// </summary>
        private sealed class ArpScanState
        {
            public TaskCompletionSource<object> Cancelled;
            public BuilderScope Owner;

            /// <summary>
            /// TrySetCanceled rather than SetCanceled, so a second cancellation or one after
            /// completion does not throw.
            /// </summary>
            public void Cancel()
            {
                bool cancelled = Cancelled.TrySetCanceled();
            }
        }

        private sealed class ArpReader
        {
            public BufferBlock<ResourceSet> Buffer;
            public ArpScanState State;

            /// <summary>
            /// Runs on a pool thread and creates a fresh network set for each round. Complete must
            /// follow the last post, otherwise OutputAvailableAsync in OrderStub never returns
            /// false and the round never ends.
            /// </summary>
            public void Read()
            {
                using (var enumerator = State.Owner.networkSetFactory().JoinDisk().GetEnumerator())
                    while (enumerator.MoveNext())
                    {
                        var it = enumerator.Current;
                        DataflowBlock.Post(Buffer, it);
                    }
                Buffer.Complete();
            }
        }

        private sealed class ArpEntry
        {
            public ResourceSet Entry;
            public string Vendor;

            /// <summary>
            /// Builds a record tagged only with the ARP protocol name, carrying the MAC in
            /// RemoveAspect and the vendor in OrderStub.
            /// </summary>
            public EmulatorSettings Create()
            {
                EmulatorSettings vendorInfo = new EmulatorSettings(Entry.IP)
                {
                    OpenStub = NetworkTable.JoinDisk(1)
                };
                vendorInfo.OpenStub[0] = StringConstants.PROTO_ARP_NAME;
                vendorInfo.RemoveAspect = Entry.MacAddress;
                vendorInfo.OrderStub = Vendor;
                return vendorInfo;
            }

            /// <summary>
            /// Returns true if any field was changed. For example, a record tagged only by SSDP
            /// with the same MAC gains the ARP name and returns true. A record that already has the
            /// ARP name, the same MAC and a vendor that EditorHelper.JoinDisk does not flag returns
            /// false.
            /// </summary>
            public bool Update(EmulatorSettings settings)
            {
                bool propertiesChanged = false;
                // The protocol name is added to the existing list rather than replacing it, so
                // tags from the other scans are kept.
                if (!settings.OpenStub.Contains(StringConstants.PROTO_ARP_NAME))
                {
                    settings.OpenStub = Utils.ReferenceManagerConfigToken.OrderStub<string>(settings.OpenStub, StringConstants.PROTO_ARP_NAME);
                    propertiesChanged = true;
                }

                if (settings.RemoveAspect == null || !settings.RemoveAspect.Equals(this.Entry.MacAddress))
                {
                    settings.RemoveAspect = this.Entry.MacAddress;
                    propertiesChanged = true;
                }

                if (EditorHelper.JoinDisk(settings.OrderStub, this.Vendor))
                {
                    settings.OrderStub = this.Vendor;
                    propertiesChanged = true;
                }

                return propertiesChanged;
            }
        }

        private sealed class HostNameState
        {
            public TaskCompletionSource<object> Cancelled;
            public CancellationToken Token;

            public void Cancel()
            {
                bool cancelled = Cancelled.TrySetCanceled();
            }
        }

        private sealed class HostNameLookup
        {
            public MemoryEditor Editor;
            public HostNameState State;

            /// <summary>
            /// Runs inside the TransformBlock, up to 50 at a time; a null or empty name array
            /// yields a null name, which the consumer ignores.
            /// </summary>
            public Tuple<EmulatorSettings, string> Resolve(EmulatorSettings settings)
            {
                string[] names = this.Editor.JoinDisk(settings.IP, false);
                string name = names?.FirstOrDefault();
                return Tuple.Create(settings, name);
            }
        }

        private sealed class HostNameQueue
        {
            public TransformBlock<EmulatorSettings, Tuple<EmulatorSettings, string>> Block;
            public HostNameLookup Lookup;

            /// <summary>
            /// Subscribed to the table's JoinDisk event. Only changes whose Type is
            /// ReferenceTable.activeData are queued, and nothing is posted once the token is
            /// cancelled.
            /// </summary>
            public void OnChanged(GroupConverter change)
            {
                if (change.Type == ReferenceTable.activeData)
                {
                    if (!Lookup.State.Token.IsCancellationRequested)
                    {
                        DataflowBlock.Post(this.Block, change.Item);
                    }
                }
            }
        }

        private sealed class HostNameUpdate
        {
            public string Name;

            /// <summary>
            /// Returns true and stores the name in OpenStore only when EditorHelper.JoinDisk flags
            /// the current value against the new one; otherwise the record is left as is.
            /// </summary>
            public bool Apply(EmulatorSettings settings)
            {
                if (EditorHelper.JoinDisk(settings.OpenStore, this.Name))
                {
                    settings.OpenStore = this.Name;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Host-name scan: instead of polling a source, it reacts to table changes, resolves each
        /// changed record's IP through the MemoryEditor and writes back the first name found. The
        /// editor is disposed in the finally block on every exit path.
        /// </summary>
        public async Task SelectDockingPane(OptionsTable table, CancellationToken token)
        {
            HostNameState state = new HostNameState();
            state.Token = token;
            state.Cancelled = new TaskCompletionSource<object>();
            CancellationTokenRegistration registration = state.Token.Register(new Action(state.Cancel));

            HostNameLookup lookup = new HostNameLookup();
            lookup.State = state;
            lookup.Editor = this.memoryEditorFactory();

            try
            {
                HostNameQueue queue = new HostNameQueue();
                queue.Lookup = lookup;
                // EnsureOrdered is false, so results come out as lookups finish rather than in
                // posting order. The block shares the token, so cancellation also faults its
                // output and ends the wait with false.
                queue.Block = new TransformBlock<EmulatorSettings, Tuple<EmulatorSettings, string>>(new Func<EmulatorSettings, Tuple<EmulatorSettings, string>>(queue.Lookup.Resolve), new ExecutionDataflowBlockOptions() { MaxDegreeOfParallelism = 50, CancellationToken = queue.Lookup.State.Token, EnsureOrdered = false });

                PcitureDesigner handler = new PcitureDesigner(queue.OnChanged);
                table.JoinDisk += handler;

                while (!token.IsCancellationRequested)
                {
                    HostNameUpdate update = new HostNameUpdate();
                    Task<bool> available = queue.Block.OutputAvailableAsync();
                    Task finished = await Task.WhenAny(available, queue.Lookup.State.Cancelled.Task);
                    if (finished == queue.Lookup.State.Cancelled.Task)
                    {
                        // Returning leaves through the finally block, which disposes the editor.
                        return;
                    }
                    if (!await available)
                    {
                        break;
                    }
                    // The synchronous Receive does not block here because OutputAvailableAsync has
                    // just reported an item.
                    var item = queue.Block.Receive();
                    EmulatorSettings vendorInfoEntry = item.Item1;
                    update.Name = item.Item2;

                    if (!string.IsNullOrEmpty(update.Name))
                    {
                        // No factory is passed, only the Apply updater; empty names are skipped so
                        // that an unresolved address is not written.
                        table.RemoveAspect(vendorInfoEntry.IP, null, new Func<EmulatorSettings, bool>(update.Apply));
                    }

                    update = null;
                }
                table.JoinDisk -= handler;
                queue = null;
            }
            finally
            {
                lookup.Editor?.Dispose();
            }
        }

        private sealed class SsdpScanState
        {
            public TaskCompletionSource<object> Cancelled;

            public void Cancel()
            {
                bool cancelled = Cancelled.TrySetCanceled();
            }
        }

        /// <summary>
        /// The SSDP record is keyed by the device's RemoteEndPoint and collects its display names
        /// in GenerateAction.
        /// </summary>
        private sealed class SsdpEntry
        {
            public SsdpRadar.SsdpDevice Device;
            public string Name;

            public EmulatorSettings Create()
            {
                EmulatorSettings result = new EmulatorSettings(this.Device.RemoteEndPoint);
                result.OpenStub = NetworkTable.JoinDisk(1);
                result.OpenStub[0] = StringConstants.PROTO_SSDP_NAME;
                result.GenerateAction = NetworkTable.JoinDisk(1);
                result.GenerateAction[0] = this.Name;
                return result;
            }

            /// <summary>
            /// Adds the SSDP tag and the device name when they are missing. For example,
            /// GenerateAction ["printer"] with Name "hall" becomes a two-item list and returns
            /// true; if "hall" is already present, nothing changes for names.
            /// </summary>
            public bool Update(EmulatorSettings settings)
            {
                bool flag = false;
                if (!Enumerable.Contains<string>(settings.OpenStub, StringConstants.PROTO_SSDP_NAME))
                {
                    settings.OpenStub = Utils.ReferenceManagerConfigToken.OrderStub<string>(settings.OpenStub, StringConstants.PROTO_SSDP_NAME);
                    flag = true;
                }
                if (settings.GenerateAction == null)
                {
                    settings.GenerateAction = NetworkTable.JoinDisk(1);
                    settings.GenerateAction[0] = this.Name;
                    flag = true;
                }
                else if (!settings.GenerateAction.Contains(this.Name))
                {
                    settings.GenerateAction = Utils.ReferenceManagerConfigToken.OrderStub<string>(settings.GenerateAction, this.Name);
                    flag = true;
                }
                return flag;
            }
        }

        /// <summary>
        /// SSDP scan: each round asks SsdpRadar for a stream of devices, stores each under its
        /// remote endpoint, and when the stream completes waits one second and starts another.
        /// </summary>
        public async Task UpdateFunction(OptionsTable table, CancellationToken token)
        {
            SsdpScanState state = new SsdpScanState();
            state.Cancelled = new TaskCompletionSource<object>();
            CancellationTokenRegistration registration = token.Register(new Action(state.Cancel));

            while (!token.IsCancellationRequested)
            {
                BufferBlock<SsdpRadar.SsdpDevice> devices = SsdpRadar.FinderService.StreamDevices(5, TimeSpan.FromMilliseconds(1000d), TimeSpan.FromMilliseconds(6500d), new System.Threading.CancellationToken?(token));
                while (!token.IsCancellationRequested)
                {
                    SsdpEntry entry = new SsdpEntry();
                    Task<bool> available = devices.OutputAvailableAsync();
                    Task finished = await Task.WhenAny(available, state.Cancelled.Task);
                    if (finished == state.Cancelled.Task)
                    {
                        return;
                    }
                    if (!await available)
                    {
                        break;
                    }
                    entry.Device = await devices.ReceiveAsync();
                    // The friendly name from the device description is preferred; the Server
                    // header is used when the description or its name is missing.
                    entry.Name = entry.Device.Info?.FriendlyName ?? entry.Device.Server;
                    table.RemoveAspect(entry.Device.RemoteEndPoint, new Func<EmulatorSettings>(entry.Create), new Func<EmulatorSettings, bool>(entry.Update));
                    entry = null;
                }
                if (!token.IsCancellationRequested)
                {
                    await Task.Delay(1000);
                }
                devices = null;
            }
        }

        private sealed class MdnsScanState
        {
            public TaskCompletionSource<object> Cancelled;

            public void Cancel()
            {
                bool cancelled = Cancelled.TrySetCanceled();
            }
        }

        /// <summary>
        /// Bridges the callback-based Zeroconf resolver to a BufferBlock: Post adds each found
        /// host, and Complete closes the buffer whatever the outcome of the resolve task.
        /// </summary>
        private sealed class MdnsReceiver
        {
            public BufferBlock<IZeroconfHost> Buffer;
            public Action<IZeroconfHost> PostHandler;
            public Action<Task<IReadOnlyList<IZeroconfHost>>> CompleteHandler;

            public void Post(IZeroconfHost host)
            {
                DataflowBlock.Post(this.Buffer, host);
            }

            public void Complete(Task<IReadOnlyList<IZeroconfHost>> resolveTask)
            {
                this.Buffer.Complete();
            }
        }

        private sealed class MdnsEntry
        {
            public IPAddress Address;
            public IZeroconfHost Host;

            /// <summary>
            /// Builds a record tagged with the mDNS protocol name and holding the host's display
            /// name as its only name.
            /// </summary>
            public EmulatorSettings Create()
            {
                EmulatorSettings vendorInfo = new EmulatorSettings(this.Address)
                {
                    OpenStub = NetworkTable.JoinDisk(1)
                };
                vendorInfo.OpenStub[0] = StringConstants.PROTO_MDNS_NAME;
                vendorInfo.GenerateAction = NetworkTable.JoinDisk(1);
                vendorInfo.GenerateAction[0] = this.Host.DisplayName;
                return vendorInfo;
            }

            /// <summary>
            /// Same merge rules as the SSDP entry: the protocol tag is appended if absent, and the
            /// display name starts a new list or is appended when not already in it.
            /// </summary>
            public bool Update(EmulatorSettings settings)
            {
                bool flag = false;
                if (!Enumerable.Contains<string>(settings.OpenStub, StringConstants.PROTO_MDNS_NAME))
                {
                    settings.OpenStub = Utils.ReferenceManagerConfigToken.OrderStub<string>(settings.OpenStub, StringConstants.PROTO_MDNS_NAME);
                    flag = true;
                }
                if (settings.GenerateAction == null)
                {
                    settings.GenerateAction = NetworkTable.JoinDisk(1);
                    settings.GenerateAction[0] = this.Host.DisplayName;
                    flag = true;
                }
                else if (!settings.GenerateAction.Contains(this.Host.DisplayName))
                {
                    settings.GenerateAction = Utils.ReferenceManagerConfigToken.OrderStub<string>(settings.GenerateAction, this.Host.DisplayName);
                    flag = true;
                }
                return flag;
            }
        }

        /// <summary>
        /// mDNS scan: each round browses for domains, then for each domain resolves hosts and
        /// drains them into the table before moving to the next. Disposal, socket and null-argument
        /// errors end the round quietly, and the next round starts after one second.
        /// </summary>
        public async Task ViewBookmark(OptionsTable table, CancellationToken token)
        {
            MdnsScanState state = new MdnsScanState();
            state.Cancelled = new TaskCompletionSource<object>();
            CancellationTokenRegistration registration = token.Register(new Action(state.Cancel));

            while (!token.IsCancellationRequested)
            {
                try
                {
                    MdnsReceiver receiver = new MdnsReceiver();
                    receiver.Buffer = new BufferBlock<IZeroconfHost>();

                    // Browse failures go to ReportError; the Allocate wrapper's result is awaited
                    // below, and its WhenAny race lets cancellation stop the wait early.
                    Task<ILookup<string, string>> domainsTask = Utils.FormContextConfigToken.Allocate(ZeroconfResolver.BrowseDomainsAsync(TimeSpan.FromMilliseconds(500), 1, 2000, (Action<string, string>)null, token), new Action<Exception>(this.ReportError));

                    if ((await Task.WhenAny(domainsTask, state.Cancelled.Task)) == state.Cancelled.Task)
                    {
                        return;
                    }

                    List<string> domainNames = new List<string>();

                    ILookup<string, string> domains = await domainsTask;
                    if (domains == null)
                    {
                        // A generic Exception is not one of the types caught below, so a null
                        // lookup ends the whole method with a fault rather than retrying.
                        throw new Exception("No domains found.");
                    }

                    // domainNames grows on each pass, so each resolve covers all domains seen so
                    // far. With domains A and B, the first call resolves [A] and the second [A,
                    // B].
                    foreach (var it in domains)
                    {
                        try
                        {
                            domainNames.Add(it.Key);
                        }
                        catch { }

                        receiver = new MdnsReceiver();
                        receiver.Buffer = new BufferBlock<IZeroconfHost>();

                        // Resolve errors go to the shared no-op handler. The continuation then
                        // completes the buffer on success or failure, so the drain loop below
                        // always ends. Outer failures reach ReportError. The delegates are cached
                        // in the receiver and the static field on first use.
                        _ = Utils.FormContextConfigToken.Allocate(Utils.FormContextConfigToken.Allocate(ZeroconfResolver.ResolveAsync(domainNames, TimeSpan.FromSeconds(2), 1, 2000, receiver.PostHandler ?? (receiver.PostHandler = receiver.Post), token), BuilderScope.IgnoreErrors.Handler ?? (BuilderScope.IgnoreErrors.Handler = BuilderScope.IgnoreErrors.Instance.Ignore)).ContinueWith(receiver.CompleteHandler ?? (receiver.CompleteHandler = receiver.Complete)), new Action<Exception>(this.ReportError));

                        while (!token.IsCancellationRequested)
                        {
                            MdnsEntry entry = new MdnsEntry();
                            Task<bool> available = receiver.Buffer.OutputAvailableAsync();
                            if ((await Task.WhenAny(available, state.Cancelled.Task)) == state.Cancelled.Task)
                            {
                                return;
                            }
                            if (!await available)
                            {
                                break;
                            }
                            entry.Host = await receiver.Buffer.ReceiveAsync();

                            // IPAddress.Parse throws ArgumentNullException on a null address; that
                            // is caught below and ends the round.
                            entry.Address = IPAddress.Parse(entry.Host.IPAddress);
                            table.RemoveAspect(entry.Address, new Func<EmulatorSettings>(entry.Create), new Func<EmulatorSettings, bool>(entry.Update));
                            entry = null;
                        }
                    }
                    receiver = null;
                }
                catch (ObjectDisposedException) { }
                catch (System.Net.Sockets.SocketException) { }
                catch (ArgumentNullException) { }

                if (!token.IsCancellationRequested)
                {
                    await Task.Delay(1000);
                }
            }
        }

        [Serializable]
        private sealed class IgnoreErrors
        {
            public static readonly BuilderScope.IgnoreErrors Instance = new BuilderScope.IgnoreErrors();
            public static Action<Exception> Handler;

            /// <summary>
            /// Deliberately empty: resolve errors for a domain are dropped so the drain loop still
            /// ends through the continuation.
            /// </summary>
            public void Ignore(Exception exception)
            {
            }
        }

        private sealed class SubnetScanState
        {
            public TaskCompletionSource<object> Cancelled;

            public void Cancel()
            {
                bool cancelled = Cancelled.TrySetCanceled();
            }
        }

        /// <summary>
        /// A subnet reply record stores the measured latency in UpdateFunction next to the
        /// subnet-scan tag.
        /// </summary>
        private sealed class SubnetEntry
        {
            public TreeNodeProvider Reply;
            public float Latency;

            public EmulatorSettings Create()
            {
                EmulatorSettings vendorInfo = new EmulatorSettings(this.Reply.ReplyAddress);
                vendorInfo.UpdateFunction = this.Latency;
                vendorInfo.OpenStub = NetworkTable.JoinDisk(1);
                vendorInfo.OpenStub[0] = StringConstants.PROTO_SUBNET_SCAN_NAME;
                return vendorInfo;
            }

            /// <summary>
            /// Always returns true, because the latency is overwritten on every reply even when the
            /// tag is already present.
            /// </summary>
            public bool Update(EmulatorSettings settings)
            {
                if (!Enumerable.Contains<string>(settings.OpenStub, StringConstants.PROTO_SUBNET_SCAN_NAME))
                {
                    settings.OpenStub = Utils.ReferenceManagerConfigToken.OrderStub<string>(settings.OpenStub, StringConstants.PROTO_SUBNET_SCAN_NAME);
                }
                settings.UpdateFunction = this.Latency;
                return true;
            }
        }

        /// <summary>
        /// Subnet scan: each round gets a reply buffer from GroupEditor.JoinDisk using the pane
        /// context factory, records each counted reply with its latency, and starts a new round one
        /// second after the buffer completes.
        /// </summary>
        public async Task OpenStub(OptionsTable table, CancellationToken token)
        {
            SubnetScanState state = new SubnetScanState();
            state.Cancelled = new TaskCompletionSource<object>();
            CancellationTokenRegistration registration = token.Register(new Action(state.Cancel));

            while (!token.IsCancellationRequested)
            {
                BufferBlock<TreeNodeProvider> replies = GroupEditor.JoinDisk(this.paneContextFactory, token);
                while (!token.IsCancellationRequested)
                {
                    SubnetEntry entry = new SubnetEntry();
                    Task<bool> available = replies.OutputAvailableAsync();
                    Task finished = await Task.WhenAny(available, state.Cancelled.Task);
                    if (finished == state.Cancelled.Task)
                    {
                        return;
                    }
                    if (!await available)
                    {
                        break;
                    }
                    entry.Reply = await replies.ReceiveAsync();
                    TimeSpan latency;
                    // Replies whose JoinDisk flag is set are skipped and never reach the table.
                    if (!entry.Reply.JoinDisk)
                    {
                        SubnetEntry target = entry;
                        latency = entry.Reply.Latency;
                        // The latency in milliseconds is passed with 2 to
                        // Utils.ConfigServiceConfigToken.JoinDisk, and the result is stored as a
                        // float for both Create and Update.
                        target.Latency = (float)Utils.ConfigServiceConfigToken.JoinDisk(latency.TotalMilliseconds, 2);
                        table.RemoveAspect(entry.Reply.ReplyAddress, new Func<EmulatorSettings>(entry.Create), new Func<EmulatorSettings, bool>(entry.Update));
                        entry = null;
                    }
                }
                if (!token.IsCancellationRequested)
                {
                    await Task.Delay(1000);
                }
                replies = null;
            }
        }
    }
}
