using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks.Dataflow;
using CoreLib;
using MagHubClient;
using MagHubShared.Messaging.Messages.ClientMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.SessionSyncState;
using Seldevel.Model;
using Utils;

namespace Seldevel.Controller
{
    /// <summary> The hub side of the collectors: sessions a controller runs on sentinels, and sessions this agent runs. </summary>
    public partial class MagHubService
    {
        private readonly ConcurrentDictionary<long, FunctionFactory> sentinelSessions = new ConcurrentDictionary<long, FunctionFactory>();
        private readonly ConcurrentDictionary<long, SentinelSessionSyncState> sentinelSyncStates = new ConcurrentDictionary<long, SentinelSessionSyncState>();
        private readonly ConcurrentDictionary<long, MagnetoSessionSyncStateEntry> magnetoSessions = new ConcurrentDictionary<long, MagnetoSessionSyncStateEntry>();
        private readonly ConcurrentDictionary<long, FunctionFactory> magnetoCollectors = new ConcurrentDictionary<long, FunctionFactory>();

        /// <summary> Controller side: the collector's session commands go to its sentinel through the hub. </summary>
        public void SetupCollectorAsMagneto(FunctionFactory collector)
        {
            magnetoSessions[collector.ViewBookmark] = new MagnetoSessionSyncStateEntry
            {
                MagnetoUniqueID = collector.MagnetoID,
                SentinelID = collector.HubSentinelID,
                SessionID = collector.ViewBookmark,
                SessionSyncState = new MagnetoSessionSyncState()
            };
            magnetoCollectors[collector.ViewBookmark] = collector;
            collector.ExtractAssembly().Subscribe(message => MagnetoClient?.MagnetoMessageOutboxQueue.Post(message));
        }

        /// <summary> Sentinel side: the collector takes the controller's commands and sends its new data after every trace. </summary>
        public void SetupCollectorAsSentinel(FunctionFactory collector)
        {
            sentinelSessions[collector.ViewBookmark] = collector;
            collector.TraceHopEvent += args =>
            {
                if (args.TraceComplete)
                    SendBatchUpdate(collector);
            };
        }

        partial void OnSessionMessage(IMagnetoMessageForSession message)
        {
            FunctionFactory collector;
            if (!sentinelSessions.TryGetValue(message.SessionID, out collector))
                return;
            if (message is StartMessage)
                collector.Start();
            else if (message is PauseMessage)
                collector.Pause();
            else if (message is CloseMessage)
            {
                sentinelSessions.TryRemove(message.SessionID, out collector);
                sentinelSyncStates.TryRemove(message.SessionID, out _);
                collector.Close(false);
            }
            else if (message is SetSettingsMessage)
                collector.SetConfiguration(((SetSettingsMessage)message).ConfigID);
            else if (message is TraceIntervalMessage)
                collector.SetTraceInterval(TimeSpan.FromMilliseconds(((TraceIntervalMessage)message).Interval));
        }

        /// <summary> Sends the session's data that is newer than what was sent last. </summary>
        private void SendBatchUpdate(FunctionFactory collector)
        {
            var client = SentinelClient;
            if (client == null || client.ConnectionState != MagHubClientConnectionState.Connected)
                return;
            var sent = sentinelSyncStates.GetOrAdd(collector.ViewBookmark, id => new SentinelSessionSyncState());
            lock (sent)
            {
                var now = collector.CheckNetwork();
                var message = new BatchUpdateMessage
                {
                    SentinelID = client.SentinelID,
                    MagnetoUniqueID = collector.MagnetoID,
                    SessionID = collector.ViewBookmark,
                    Hosts = collector.Hosts.GetHostsCopy().Where(h => h.UpdateNumber > sent.LastHostUpdateID).Select(h => h.JoinDisk()).ToArray(),
                    Routes = collector.FormatNode(sent.LastRouteID, now.LastRouteID).Select(r => r.JoinDisk()).ToArray(),
                    SampleSets = collector.EditToolbar(sent.LastSampleSetID, now.LastSampleSetID).Select(s => s.JoinDisk()).ToArray(),
                    Comments = collector.EnableServer(sent.LastCommentUpdateID).Select(c => c.JoinDisk()).ToArray(),
                    ExceptionBundles = new ExceptionBundleMessageData[0]
                };
                if (message.Hosts.Length + message.Routes.Length + message.SampleSets.Length + message.Comments.Length == 0)
                    return;
                if (!client.PostOutboundMessage(message))
                    return;
                sent.LastHostUpdateID = now.LastHostUpdateID;
                sent.LastRouteID = now.LastRouteID;
                sent.LastSampleSetID = now.LastSampleSetID;
                sent.LastCommentUpdateID = now.LastCommentUpdateID;
            }
        }

        partial void OnBatchUpdate(BatchUpdateMessage message)
        {
            MagnetoSessionSyncStateEntry entry;
            FunctionFactory collector;
            if (!magnetoSessions.TryGetValue(message.SessionID, out entry) || entry.SentinelID != message.SentinelID || !magnetoCollectors.TryGetValue(message.SessionID, out collector))
                return;
            var state = entry.SessionSyncState;
            lock (state)
            {
                // the sentinel's hosts, routes and sample sets under its IDs, raising the collector's events as its own trace would
                foreach (var h in message.Hosts)
                {
                    var host = collector.Hosts.GetHostByHostID(h.HostID);
                    if (host == null)
                        collector.Hosts.AddHostWithKnownID(new WindowList(h.HostID, h.Hostname, IPAddress.Parse(h.IPAddress), h.Alias));
                    else
                    {
                        host.HostName = h.Hostname;
                        collector.Hosts.SetAliasName(host, h.Alias);
                    }
                }
                foreach (var r in message.Routes)
                {
                    var hosts = new RouteHosts();
                    for (int i = 0; i < r.HostIDs.Length; i++)
                        hosts.Set((ushort)(i + 1), collector.Hosts.GetHostByHostID(r.HostIDs[i]));
                    collector.Entities.Routes.TryOpenTrace(new WindowTable(hosts) { RouteID = r.ObjectID, IsComplete = true });
                }
                foreach (var s in message.SampleSets)
                {
                    var set = new QueueSet(collector.Entities.Routes.GetOpenTraceById(s.RouteID)) { TraceDatime = PluginListConfigToken.UpdateFunction(s.SampleSetDateTime), TraceInterval = TimeSpan.FromMilliseconds(s.TraceInterval), IsStartTrace = s.IsStartTrace, IsComplete = true };
                    var latencies = new float[s.Latencies.Length / sizeof(float)];
                    Buffer.BlockCopy(s.Latencies, 0, latencies, 0, latencies.Length * sizeof(float));
                    foreach (var hop in set.Trace.Hosts.Zip(latencies, (host, latency) => new { host.Key, latency }))
                        set.HostLatencies[hop.Key] = hop.latency;
                    lock (collector.Entities)
                        collector.Entities.SampleSets.SaveSelection(set);
                    collector.DeployBitmap(this, set, s.ObjectID);
                    foreach (var hop in set.Trace.Hosts)
                        collector.DisableDockingPane(new ActionStream(collector.CollectorID, hop.Value.HostID, set.TraceDatime) { HopNumber = hop.Key, TraceInterval = set.TraceInterval, TraceComplete = hop.Key == set.Trace.Hosts.LastHopNumber, Latency = set.HostLatencies[hop.Key], RouteHosts = set.Trace.Hosts.GetHostIDs() });
                }
                state.LastHostUpdateID = Math.Max(state.LastHostUpdateID, Last(message.Hosts));
                state.LastRouteID = Math.Max(state.LastRouteID, Last(message.Routes));
                state.LastSampleSetID = Math.Max(state.LastSampleSetID, Last(message.SampleSets));
                state.LastCommentUpdateID = Math.Max(state.LastCommentUpdateID, Last(message.Comments));
                state.LastExceptionBundleID = Math.Max(state.LastExceptionBundleID, Last(message.ExceptionBundles));
            }
        }

        private static long Last(ISentinelMessageIncrementingData[] data)
        {
            return data == null || data.Length == 0 ? 0 : data.Max(d => d.ObjectID);
        }
    }
}
