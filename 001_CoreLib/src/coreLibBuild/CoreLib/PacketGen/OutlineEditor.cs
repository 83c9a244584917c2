/*
 * Pings targets through an HTTP ping server and replays the answers with their measured timing.
 * SendPackets queries the server for each packet in turn, records a latency and reply address or a
 * timeout, and queues the packet under the tick at which its reply is due. A background loop
 * started by Start wakes at the earliest due tick and raises OnPacketResponse for each packet
 * whose time has come. The sorted queue is shared by both sides under a lock, and Start must run
 * before sending because it creates the HTTP client.
 */
using Jint.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Sends pings through a ping web server and reports each reply after its measured latency.
    /// </summary>
    public class OutlineEditor : IPacketGenerator
    {
        public const string propStoreLength = "SimulatorPacketGen";
        private decimal packetsSent;
        private Action threadPrioritySetter;
        private EventHandler<PacketInformation> packetResponse;
        private ProcessOptions contextException;
        /// <summary>
        /// Keyed by due time in the tick units of PcitureSettings.JoinDisk, so Keys[0] is always
        /// the next reply to deliver.
        /// </summary>
        private SortedList<long, PacketInformation> pendingResponses = new SortedList<long, PacketInformation>();
        private AutoResetEvent responseSignal = new AutoResetEvent(false);
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private HttpClient httpClient;
        private CancellationToken cancellationToken;
        /// <summary>
        /// A reply latency exactly equal to this value means the server saw a timeout.
        /// </summary>
        private const float TimeoutLatency = -32768f;

        public decimal PacketsSent { get { return packetsSent; } set { packetsSent = value; } }
        public Action ThreadPrioritySetter { get { return threadPrioritySetter; } set { threadPrioritySetter = value; } }
        public bool IsOverScheduled { get { return false; } }
        public event EventHandler<PacketInformation> OnPacketResponse { add { packetResponse += value; } remove { packetResponse -= value; } }
        public event ProcessOptions ContextException { add { contextException += value; } remove { contextException -= value; } }

        private bool isStarted = false;

        public OutlineEditor() { }

        /// <summary>
        /// Returns the address of the ping server from the settings.
        /// </summary>
        public static string ShowPciture()
        {
            return PaneLayout.JoinDisk.Value<string>(MenuItemInfo.JoinDisk(36243));
        }


        class JsonReply
        {
            public string ip;
            /// <summary>
            /// NaN stays when the reply carries no latency, and NaN never equals TimeoutLatency, so
            /// such a reply is not treated as a timeout.
            /// </summary>
            public float latency = float.NaN;
        }

        public void Start()
        {
            ServicePointManager.DefaultConnectionLimit = 100;

            httpClient = new HttpClient();

            isStarted = true;

            // A cancelled source cannot be reset, so one left over from an earlier Stop is
            // replaced to let the loop run again.
            if (cancellationSource.IsCancellationRequested)
                cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;

            Task.Factory.StartNew(DeliverResponses, TaskCreationOptions.LongRunning);
        }

        public void EnsureStarted()
        {
            if (!isStarted)
                Start();
        }

        public void Stop()
        {
            if (isStarted)
            {
                httpClient.Dispose();

                isStarted = false;
                // The loop notices cancellation only after its current wait ends: up to two
                // seconds when idle, or until the next due reply.
                cancellationSource.Cancel();
            }
        }

        private void DeliverResponses()
        {
            // Kept in a local so that a later Start, which reassigns the field, does not change
            // which token this loop watches.
            var token = cancellationToken;

            while (!token.IsCancellationRequested)
            {
                TimeSpan nextTimeout;
                var now = PcitureSettings.JoinDisk();

                lock (pendingResponses)
                {
                    // Handlers run while the lock is held, so a slow handler delays SendPackets
                    // from queueing; within one pass, due packets are delivered latest first.
                    for (var i = pendingResponses.Keys.Count - 1; i >= 0; i--) //iterate backwards so you can delete
                    {
                        if (pendingResponses.Keys[i] <= now)
                        {
                            var packet = pendingResponses.Values[i];

                            if (packetResponse != null)
                                packetResponse.Invoke(this, packet);
                            pendingResponses.RemoveAt(i);
                        }
                    }

                    // Every key at or before now was just removed, so the wait is positive: with
                    // now at 1,000,000 and the earliest key at 1,050,000, the loop sleeps 50,000
                    // ticks (5 ms).
                    if (pendingResponses.Count > 0)
                        nextTimeout = TimeSpan.FromTicks(pendingResponses.Keys[0] - now);
                    else
                        nextTimeout = TimeSpan.FromSeconds(2);
                }

                responseSignal.WaitOne(nextTimeout);
            }
        }

        /// <summary>
        /// Returns to the caller at the first await; packets are then requested one after another,
        /// and failures surface only through ContextException.
        /// </summary>
        public async void SendPackets(params PacketInformation[] packetRequests)
        {
            try
            {
                foreach (var packet in packetRequests)
                {
                    try
                    {
                        string magtyping = ShowPciture();

                        var uriBuilder = new UriBuilder(string.Format("http://{0}/ping", magtyping));


                        var q = string.Format("ip={0}&hops={1}", packet.TargetAddress, packet.Hop);
                        // UriBuilder.Query includes the leading '?', which the setter adds back,
                        // so an existing "?a=1" becomes "a=1&ip=...&hops=...".
                        if (uriBuilder.Query != null && uriBuilder.Query.Length > 1) //.Length > 1 ensure that some actual content exists
                            uriBuilder.Query = uriBuilder.Query.Substring(1) + "&" + q;
                        else
                            uriBuilder.Query = q;

                        var jsonReply = await httpClient.GetStringAsync(uriBuilder.Uri).ConfigureAwait(false);
                        var reply = JsonConvert.DeserializeObject<JsonReply>(jsonReply);

                        var latency = reply.latency;

                        if (latency == TimeoutLatency)
                        {
                            packet.SetDidTimeout();
                        }
                        else
                        {
                            var responseAddress = IPAddress.Parse(reply.ip);
                            packet.SetReplyAddress(responseAddress);
                            packet.SetLatency(latency);
                        }
                    }
                    catch (WebException ex)
                    {
                        packet.SetDidTimeout();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        contextException?.Invoke(ex, packet.CollectorID);
                    }

                    // Packets left without a reply address, for example after an ignored
                    // cancellation or a reported exception, are still marked timed out so that
                    // each one gets delivered.
                    if (packet.ReplyAddress == null)
                        packet.SetDidTimeout();

                    // A timed-out packet is held for its full Timeout, otherwise for its latency:
                    // a latency of 12 ms adds 120,000 ticks to now.
                    var timeoutAdd = packet.IsTimeout ? packet.Timeout : TimeSpan.FromMilliseconds(packet.Latency);
                    var sendTimeTicks = PcitureSettings.JoinDisk() + timeoutAdd.Ticks;

                    lock (pendingResponses)
                    {
                        // Two packets due at the same tick would clash in the SortedList, so the
                        // later one moves to the next free tick, for example from 500 to 501.
                        while (pendingResponses.ContainsKey(sendTimeTicks))
                            sendTimeTicks++;
                        pendingResponses.Add(sendTimeTicks, packet);
                    }
                }

                // One signal per batch wakes the loop so it recomputes its wait with the new
                // entries.
                responseSignal.Set();
            }
            catch (Exception x1)
            {
                // Reports the error with the first packet's collector id, or null when no packets
                // were passed.
                var requestFirst = packetRequests.FirstOrDefault();
                contextException?.Invoke(x1, requestFirst?.CollectorID);
            }
        }
    }
}
