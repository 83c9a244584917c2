using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Remoting;
using Seldevel.Controller;
using Seldevel.Model;
using Xunit;

namespace Seldevel.Tests.Engine
{
    /// <summary>The jobs of the service (trace, read, names, summaries, version, clients) driven from a client.</summary>
    public class ServiceJobTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        static (string, ICollector) Trace(IPingServer server, string target, TimeSpan interval)
        {
            var address = Dns.GetHostAddresses(target).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            string collectorID = server.CreateNewTrace(target, address, target, server.GetDefaultConfigID(), interval, null, true);
            return (collectorID, server.GetCollectorByID(collectorID));
        }

        /// <summary>A test host of this machine that never answers: 198.18.0.2 in the network namespace seldevel-silent
        /// (ICMP echo ignored there), on-link over a veth pair; nothing leaves the machine. Made once; runs as root.</summary>
        static string SilentHost()
        {
            RunningService.Ip("netns add seldevel-silent", "link add seldevel-s0 type veth peer name seldevel-s1 netns seldevel-silent",
                "addr add 198.18.0.1/30 dev seldevel-s0", "link set seldevel-s0 up", "-n seldevel-silent addr add 198.18.0.2/30 dev seldevel-s1",
                "-n seldevel-silent link set seldevel-s1 up", "netns exec seldevel-silent sh -c \"echo 1 >/proc/sys/net/ipv4/icmp_echo_ignore_all\"");
            return "198.18.0.2";
        }

        static async Task<ITraceEventArgs> NextHop(ICollector collector, Func<ITraceEventArgs, bool> which = null)
        {
            var hop = new TaskCompletionSource<ITraceEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously); // the test goes on off the client's event dispatch thread
            CoreLib.EmulatorLoader handler = args => { if (which == null || which(args)) hop.TrySetResult(args); };
            collector.TraceHopEvent += handler;
            try { return await hop.Task.WaitAsync(Wait); }
            finally { collector.TraceHopEvent -= handler; }
        }

        [Fact]
        public async Task A_name_resolved_by_the_client_is_traced_every_interval_and_paused_started_and_closed()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (collectorID, collector) = Trace(server, "localhost", TimeSpan.FromMilliseconds(300));
                var statuses = new System.Collections.Concurrent.ConcurrentQueue<CollectorStatus>();
                collector.StatusChanged += args => statuses.Enqueue(args.NewStatus);

                var first = await NextHop(collector);
                var later = await NextHop(collector, args => args.TraceDate > first.TraceDate); // TraceNumber is no contract member: it stays in the service
                Assert.Equal(collectorID, later.CollectorID);
                Assert.Equal(TimeSpan.FromMilliseconds(300), later.TraceInterval);
                Assert.Equal("localhost", collector.GetTargetHost().HostName);

                Assert.Equal(CollectorStatus.Paused, collector.Pause());
                Assert.Equal(CollectorStatus.Paused, collector.GetStatus());
                Assert.Equal(CollectorStatus.Running, collector.Start());
                await NextHop(collector);
                Assert.Equal(CollectorStatus.Closed, collector.Close(false));
                Thread.Sleep(300);
                Assert.Equal(new[] { CollectorStatus.Paused, CollectorStatus.Running, CollectorStatus.Closed }, statuses.ToArray());
                Assert.False(server.ContainsCollectorKey(collectorID));
            }
        }

        [Fact]
        public async Task A_client_reads_hosts_stats_buckets_temporals_latency_and_host_events()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (_, collector) = Trace(server, "127.0.0.1", TimeSpan.FromMilliseconds(300));
                await NextHop(collector);
                var hostEvents = collector.GetHostEvents(1);
                var hostHop = new TaskCompletionSource<ITraceEventArgs>();
                hostEvents.TraceHop += args => hostHop.TrySetResult(args);
                Assert.Equal(1, (await hostHop.Task.WaitAsync(Wait)).HostID);
                Thread.Sleep(700);

                var host = Assert.Single(collector.GetHosts(new[] { 1 }));
                Assert.Equal(IPAddress.Loopback, host.IPAddress);
                var statDefs = new CoreLib.NodeStack(await server.GetAllHostStatDefs());
                var stats = collector.GetTraceStatsByHostIDs(new[] { 1 }, DateTime.MinValue, DateTime.MaxValue, null);
                stats.SetStatDefs(statDefs);
                Assert.True(Assert.Single(stats.Stats).GetValue(statDefs.TotalPacketCount) >= 2);

                var range = collector.GetDataTemporals();
                Assert.True(range.Start <= range.End && range.End > DateTime.UtcNow.AddMinutes(-1));
                var buckets = collector.GetDataPointBuckets(1, range.Start, range.End.AddSeconds(1), TimeSpan.FromMilliseconds(100).Ticks, true);
                Assert.NotEmpty(buckets.Points);
                Assert.True(collector.GetTargetHostAverageLatency(range.Start, range.End.AddSeconds(1)) >= 0);
                collector.Close(false);

                var v6 = server.GetCollectorByID(server.CreateNewTrace("::1", IPAddress.IPv6Loopback, "::1", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(300), null, true));
                Assert.True((await NextHop(v6)).Latency >= 0); // the IPv6 echo reply is matched, not timed out
                v6.Close(false);
            }
        }

        [Fact]
        public async Task Hop_names_resolve_and_a_rename_re_resolve_and_dns_mode_reach_the_client()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (_, collector) = Trace(server, "127.0.0.1", TimeSpan.FromMilliseconds(300));
                await NextHop(collector);
                var names = new System.Collections.Concurrent.BlockingCollection<IHostNameResolutionArgs>();
                collector.HostNameChanged += args => names.Add(args);
                var dnsMode = new TaskCompletionSource<ISessionDynamicDnsModeChangedEventArgs>();
                collector.DynamicDnsModeChanged += args => dnsMode.TrySetResult(args);

                collector.RenameHost(1, "home");
                Assert.True(names.TryTake(out var renamed, Wait));
                Assert.Equal("home", renamed.AliasName);
                Assert.Equal("home", collector.GetHost(1).AliasName);

                collector.ReResolveDnsName(1);
                Assert.True(names.TryTake(out var resolved, Wait));
                Assert.Equal(Dns.GetHostEntry(IPAddress.Loopback).HostName, resolved.HostName);

                collector.SetDynamicDnsMode(DynamicDnsMode.Auto);
                Assert.Equal(DynamicDnsMode.Auto, (await dnsMode.Task.WaitAsync(Wait)).NewMode);
                collector.Close(false);
            }
        }

        [Fact]
        public async Task Summaries_are_created_filled_listed_found_and_deleted()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                server.StartNewSquad("squad"); // closes what ran before: the squad's traces start after it
                var (collectorID, collector) = Trace(server, "127.0.0.1", TimeSpan.FromMilliseconds(300));
                await NextHop(collector);
                var all = server.GetAllTargetsSummary();
                Assert.True(all.IsAllTargets);
                Assert.Contains(all.Hosts, h => h.CollectorID == collectorID);

                var summary = server.CreateNewSummary("mine");
                server.AddHostToSummary(summary.UniqueID, collectorID, 1);
                var details = Assert.Single(server.GetAllSummaryDetails(), d => d.UniqueID == summary.UniqueID);
                Assert.Equal("mine", details.Name);
                var found = server.FindSummaryByUniqueID(summary.UniqueID);
                Assert.Equal(1, Assert.Single(found.Hosts).HostID);

                server.DeleteSummary(summary.UniqueID);
                Assert.DoesNotContain(server.GetAllSummaryDetails(), d => d.UniqueID == summary.UniqueID);
                Assert.Null(server.FindSummaryByUniqueID(summary.UniqueID));
                collector.Close(false);
            }
        }

        [Fact]
        public void A_summary_fetched_again_answers_on_both_proxies()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                server.StartNewSquad("squad"); // summaries belong to the running squad
                var created = server.CreateNewSummary("mine");
                var found = server.FindSummaryByUniqueID(created.UniqueID);
                Assert.True(Task.Run(() => created.SetName("first")).Wait(Wait));
                Assert.True(Task.Run(() => found.SetName("second")).Wait(Wait));
                Assert.Equal("second", server.GetAllSummaryDetails().Single(d => d.UniqueID == created.UniqueID).Name);
            }
        }

        [Fact]
        public async Task The_server_tells_its_version_and_its_memory_custodian_keeps_recent_samples()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                Assert.Equal(typeof(CoreLib.EmulatorOptions).Assembly.GetName().Version.ToString(), server.GetServerVersion());
                var errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
                service.Host.Server.JoinToolbox += errors.Enqueue;
                var (_, collector) = Trace(server, "127.0.0.1", TimeSpan.FromMilliseconds(200));
                await NextHop(collector);
                Thread.Sleep(500);

                var wake = (AutoResetEvent)typeof(CoreLib.EmulatorOptions).GetField("columnKeyPriority", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(service.Host.Server);
                wake.Set();
                Thread.Sleep(500);
                Assert.Empty(errors);
                var statDefs = new CoreLib.NodeStack(await server.GetAllHostStatDefs());
                var stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
                stats.SetStatDefs(statDefs);
                Assert.True(Assert.Single(stats.Stats).GetValue(statDefs.TotalPacketCount) >= 2);
                collector.Close(false);
            }
        }

        [Fact]
        public async Task A_second_client_sees_the_same_collectors_and_a_missing_collector_is_an_error()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            var (client2, server2) = service.Connect();
            using (client)
            using (client2)
            {
                var (collectorID, collector) = Trace(server, "127.0.0.1", TimeSpan.FromMilliseconds(300));
                Assert.Contains(collectorID, server2.GetRunningCollectorsIDs());
                var seen = server2.GetCollectorByID(collectorID);
                Assert.Equal(1, (await NextHop(seen)).HopNumber);

                Assert.Null(server.GetCollectorByID("no-such-collector"));
                Assert.Null(await Task.Run(() => server.GetCollectorByID("no-such-collector")).WaitAsync(Wait)); // asked again
                collector.Close(false);
                var gone = Task.Run(() => seen.GetStatus());
                var error = await Assert.ThrowsAnyAsync<Exception>(() => gone.WaitAsync(Wait));
                Assert.IsNotType<TimeoutException>(error);
            }
        }

        [Fact]
        public async Task A_target_that_does_not_answer_counts_its_probes_as_lost_live_and_through_a_pp2()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (collectorID, collector) = Trace(server, SilentHost(), TimeSpan.FromMilliseconds(300)); // every probe times out
                int target = collector.GetTargetHost().HostID;
                await NextHop(collector, args => args.HostID == target); // a trace completes when its probes time out
                var statDefs = new CoreLib.NodeStack(await server.GetAllHostStatDefs());
                string loaded = await server.LoadPP2(await server.SavePP2(collectorID, default, default, -1, null), server.CreateProgressInfo().LoaderID, -1, false, null, null);
                foreach (var traced in new[] { collector, server.GetCollectorByID(loaded) })
                {
                    var stats = traced.GetTraceStatsByHostIDs(new[] { traced.GetTargetHost().HostID }, DateTime.MinValue, DateTime.MaxValue, null);
                    stats.SetStatDefs(statDefs);
                    var stat = Assert.Single(stats.Stats);
                    Assert.True(stat.GetValue(statDefs.LostPacketCount) > 0);
                    Assert.Equal(stat.GetValue(statDefs.TotalPacketCount), stat.GetValue(statDefs.LostPacketCount));
                }
                collector.Close(false);
            }
        }

        [Fact]
        public async Task Changing_the_interval_of_a_running_trace_keeps_one_trace_per_interval()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (_, collector) = Trace(server, "127.0.0.1", TimeSpan.FromMilliseconds(400));
                await NextHop(collector);
                collector.SetTraceInterval(TimeSpan.FromMilliseconds(300));
                collector.SetTraceInterval(TimeSpan.FromMilliseconds(400));
                var traces = new System.Collections.Concurrent.ConcurrentDictionary<DateTime, bool>();
                collector.TraceHopEvent += args => traces.TryAdd(args.TraceDate, true);
                Thread.Sleep(2000);
                Assert.InRange(traces.Count, 2, 7); // one chain: 5 traces in 2 s; a chain added per change: 15
                collector.Close(false);
            }
        }

        [Fact]
        public async Task A_client_that_loses_the_service_is_told_so()
        {
            var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, service.Host.License, null, null);
                var lost = new TaskCompletionSource<bool>();
                connection.ForcefullyDisconnected += () => lost.TrySetResult(true);
                service.Dispose();
                Assert.True(await lost.Task.WaitAsync(Wait));
            }
        }
    }
}
