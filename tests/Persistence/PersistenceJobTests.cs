using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Server;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Persistence
{
    /// <summary>The stored-session jobs driven from a client through the proxies.</summary>
    public class PersistenceJobTests
    {
        static (string, ICollector) Trace(IPingServer server)
        {
            string id = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(200), null, true);
            return (id, server.GetCollectorByID(id));
        }

        static double TargetPackets(IPingServer server, ICollector collector)
        {
            var statDefs = new NodeStack(server.GetAllHostStatDefs().GetAwaiter().GetResult());
            var stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
            stats.SetStatDefs(statDefs);
            var target = stats.Stats.Single(s => collector.GetHost(s.HostID).IPAddress.Equals(IPAddress.Loopback));
            return target.GetValue(statDefs.TotalPacketCount);
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void Comments_are_added_edited_read_and_deleted()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (_, collector) = Trace(server);
                var date = DateTime.UtcNow;
                var added = collector.UpdateComment(new SelectionHelper(date, "first"), CommentAction.Create);
                Assert.NotEqual(0, added.CommentID);
                added.Contents = "edited";
                collector.UpdateComment(added, CommentAction.Update);
                Assert.Equal("edited", Assert.Single(collector.GetComments()).Contents);
                Assert.Equal("edited", collector.GetComment(date.AddSeconds(30), 1).Contents);
                collector.UpdateComment(added, CommentAction.Delete);
                Assert.Empty(collector.GetComments());
                collector.Close(false);
            }
        }

        [Fact]
        public void A_kept_session_is_stored_and_loaded_back_after_a_restart()
        {
            var service = new RunningService();
            var (client, server) = service.Connect();
            var (id, collector) = Trace(server);
            collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally).GetAwaiter().GetResult();
            string sessionID = collector.SessionID;
            WaitFor(() => server.GetSampleCountForSession(sessionID) >= 3);
            collector.PersistEntities(server.CreateProgressInfo().LoaderID);
            Assert.True(server.HasStoredSessions());
            var stored = Assert.Single(server.GetAllStoredSessions(), s => s.SessionID == sessionID);
            Assert.Equal(SessionPersistenceMode.PersistLocally, stored.PersistenceMode);
            Assert.Single(server.GetAllStoredSessionsAsync().GetAwaiter().GetResult());
            collector.UpdateComment(new SelectionHelper(DateTime.UtcNow, "kept"), CommentAction.Create);
            collector.Pause();
            long samples = server.GetSampleCountForSession(sessionID);
            double sent = TargetPackets(server, collector);
            server.CloseCollector(id);
            client.Dispose();
            service.Host.Dispose();

            using var restarted = ServiceHost.Start(service.Port, service.DataFolder);
            (client, server) = service.Connect();
            using (client)
            {
                Assert.Equal(samples, server.GetSampleCountForSession(sessionID));
                string loaded = server.LoadSession(sessionID);
                collector = server.GetCollectorByID(loaded);
                collector.EnsureSampleRangeLoaded(DateTime.MinValue, DateTime.MaxValue, 0, 1000);
                Assert.Equal(sent, TargetPackets(server, collector));
                Assert.Equal("kept", Assert.Single(collector.GetComments()).Contents);
                Assert.Equal(loaded, server.LoadSession(sessionID)); // already open: the same collector
                collector.Close(false);
            }
        }

        [Fact]
        public void A_stored_session_is_deleted_and_an_unknown_one_is_not_found()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (id, collector) = Trace(server);
                string sessionID = collector.SessionID;
                WaitFor(() => server.GetSampleCountForSession(sessionID) >= 1);
                Assert.Equal(sessionID, server.DeleteSessionAsync(sessionID).GetAwaiter().GetResult());
                Assert.False(server.ContainsCollectorKey(id));
                Assert.DoesNotContain(server.GetAllStoredSessions(), s => s.SessionID == sessionID);
                Assert.Null(server.DeleteSession(Guid.NewGuid().ToString()));
            }
        }

        [Fact]
        public void Ad_hoc_sessions_are_closed_and_dropped_after_their_load_cycles()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var (adHocID, adHoc) = Trace(server);
                var (keptID, kept) = Trace(server);
                adHoc.SetPersistenceMode(SessionPersistenceMode.AdHoc).GetAwaiter().GetResult();
                string adHocSession = adHoc.SessionID, keptSession = kept.SessionID;
                WaitFor(() => server.GetSampleCountForSession(adHocSession) >= 1);

                server.CloseAdHocsSessions();
                Assert.False(server.ContainsCollectorKey(adHocID));
                Assert.True(server.ContainsCollectorKey(keptID));

                server.IncrementAdHocLoadCycles(2);
                Assert.Equal(1, server.GetAllStoredSessions().Single(s => s.SessionID == adHocSession).AdHocLoadCycles);
                server.IncrementAdHocLoadCycles(2);
                Assert.Equal(new[] { keptSession }, server.GetAllStoredSessions().Select(s => s.SessionID));
                kept.Close(false);
            }
        }

        [Fact]
        public void A_squad_is_started_renamed_closed_reopened_with_its_targets_and_deleted()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var other = server.StartNewSquad("other");
                var squad = server.StartNewSquad("first");
                var (_, collector) = Trace(server);
                collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally).GetAwaiter().GetResult();
                string sessionID = collector.SessionID;
                server.RenameSquad("renamed");
                server.RenameOtherSquad(other.Guid.ToString(), "other renamed");
                Assert.Equal(squad.Guid, server.GetRunningSquad().Guid);
                var stored = server.GetAllStoredSquads();
                Assert.Equal("renamed", stored.Single(s => s.Guid == squad.Guid).Description);
                Assert.True(stored.Single(s => s.Guid == squad.Guid).IsCurrentlyRunning);
                Assert.Equal("other renamed", stored.Single(s => s.Guid == other.Guid).Description);

                server.CloseDownSquad();
                Assert.Null(server.GetRunningSquad());
                Assert.Equal(0, server.CollectorCount());

                Assert.Equal(OpenSquadResultStatus.Success, server.OpenSquad(squad.Guid.ToString()).Status);
                Assert.Equal(OpenSquadResultStatus.AlreadyOpen, server.OpenSquad(squad.Guid.ToString()).Status);
                Assert.Equal(OpenSquadResultStatus.SquadNotFound, server.OpenSquad(Guid.NewGuid().ToString()).Status);
                var reopened = server.GetCollectorByID(server.GetCollectorIDBySessionID(sessionID));
                Assert.Equal(CollectorStatus.Running, reopened.GetStatus());

                server.DeleteSquad(other.Guid.ToString());
                Assert.DoesNotContain(server.GetAllStoredSquads(), s => s.Guid == other.Guid);
                server.CloseDownSquad();
            }
        }

        [Fact]
        public void A_squad_restarts_its_targets_and_summaries_after_a_restart_and_its_summaries_are_all_deleted()
        {
            var service = new RunningService();
            var (client, server) = service.Connect();
            var squad = server.StartNewSquad("with summaries");
            var (id, collector) = Trace(server);
            collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally).GetAwaiter().GetResult();
            string sessionID = collector.SessionID;
            var summary = server.CreateNewSummary("mine");
            WaitFor(() => server.GetSampleCountForSession(sessionID) >= 1); // a session with no samples is not stored
            server.AddHostToSummary(summary.UniqueID, id, collector.GetTargetHost().HostID);
            client.Dispose();
            service.Host.Dispose();

            using var restarted = ServiceHost.Start(service.Port, service.DataFolder);
            (client, server) = service.Connect();
            using (client)
            {
                Assert.Equal(OpenSquadResultStatus.Success, server.OpenSquad(squad.Guid.ToString()).Status);
                Assert.Equal(CollectorStatus.Running, server.GetCollectorByID(server.GetCollectorIDBySessionID(sessionID)).GetStatus());
                Assert.Single(server.GetAllSummaryDetails().Single(d => d.Name == "mine").Hosts);

                server.DeleteAllSummaries();
                server.CloseDownSquad();
                server.OpenSquad(squad.Guid.ToString());
                Assert.DoesNotContain(server.GetAllSummaryDetails(), d => d.Name == "mine");
                server.CloseDownSquad();
            }
        }

        [Fact]
        public void A_squad_of_three_running_targets_reopens_whole_after_a_restart()
        {
            var service = new RunningService();
            var (client, server) = service.Connect();
            var squad = server.StartNewSquad("three");
            var sessions = new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }.Select(target =>
            {
                var collector = server.GetCollectorByID(server.CreateNewTrace(target, IPAddress.Parse(target), target, server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(200), null, true));
                collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally).GetAwaiter().GetResult();
                return collector.SessionID;
            }).ToArray();
            WaitFor(() => sessions.All(s => server.GetSampleCountForSession(s) >= 1)); // a session with no samples is not stored
            client.Dispose();
            service.Host.Dispose(); // closes the squad down

            using var restarted = ServiceHost.Start(service.Port, service.DataFolder);
            (client, server) = service.Connect();
            using (client)
            {
                Assert.Equal(OpenSquadResultStatus.Success, server.OpenSquad(squad.Guid.ToString()).Status);
                Assert.All(sessions, s => Assert.Equal(CollectorStatus.Running, server.GetCollectorByID(server.GetCollectorIDBySessionID(s)).GetStatus()));
                server.CloseDownSquad();
            }
        }

        [Fact]
        public void The_database_is_initialized_sound_and_serves_aggregate_statistics()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                Assert.True(server.IsPersistenceInitialized());
                Assert.Equal(new[] { "ok" }, server.GetDatabaseIntegrity());
                var start = DateTime.UtcNow.AddMinutes(-1);
                var (id, collector) = Trace(server);
                collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally).GetAwaiter().GetResult();
                WaitFor(() => server.GetSampleCountForSession(collector.SessionID) >= 12); // over two seconds
                collector.Pause();
                double sent = TargetPackets(server, collector);
                int target = collector.GetTargetHost().HostID;
                Func<int> bucketed = () => collector.GetDataPointBuckets(target, start, DateTime.UtcNow.AddMinutes(1), TimeSpan.FromDays(1).Ticks, false).Points.Sum(p => p.LatencyCount);
                Assert.Equal(sent, bucketed());

                service.Host.Server.EnableServer(id).RemoveAspect.AggregationBucketSize = TimeSpan.FromSeconds(1); // whole buckets now, not after 5 minutes
                collector.PersistEntities(server.CreateProgressInfo().LoaderID); // aggregates the samples
                Assert.Null(server.GetAggregationProcessInfo());
                Assert.Equal(new long[] { TimeSpan.TicksPerSecond }, collector.GetDataPointBuckets(target, start, DateTime.UtcNow.AddMinutes(1), TimeSpan.FromDays(1).Ticks, false).Points.Select(p => p.Period).Distinct());
                Assert.InRange(bucketed(), 1, (int)sent); // the whole seconds before the last sample
                collector.Close(false);
            }
        }
    }
}
