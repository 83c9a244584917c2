using System;
using System.IO;
using System.Linq;
using System.Net;
using CoreLib;
using Seldevel.Model;
using Seldevel.Persistence;
using Xunit;

namespace Seldevel.Tests.Persistence
{
    public class SessionStorageTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "persist-" + Guid.NewGuid().ToString("N"));
        static readonly DateTime T0 = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            System.IO.Directory.Delete(folder, true);
        }

        // A session with a target, one hop before it, one route and samples at T0 + i s (sample i starts a trace if i is in starts).
        static (DiskCollection, PaneTable, Hosts, WindowTable) NewSession(StreamService storage, string id, int samples, params int[] starts)
        {
            var session = (DiskCollection)storage.UpdateOptions(id, "example.com");
            var settings = new PaneTable();
            var hosts = new Hosts();
            var target = new WindowList("example.com", IPAddress.Parse("192.0.2.1"));
            hosts.SetTargetHost(target);
            var gateway = new WindowList(2, "gw", IPAddress.Parse("10.0.0.1"));
            hosts.AddHostWithKnownID(gateway);
            var route = new WindowTable();
            route.Hosts.Set(1, gateway);
            route.Hosts.Set(2, target);
            settings.Routes.LoadHost(route);
            for (int i = 0; i < samples; i++)
            {
                var sample = new QueueSet(starts.Contains(i), T0.AddSeconds(i), TimeSpan.FromSeconds(1), route) { IsComplete = true };
                sample.HostLatencies[1] = 5f + i;
                sample.HostLatencies[2] = 10f + i;
                settings.SampleSets.SaveSelection(sample);
            }
            settings.Comments.LoadSolution(new SelectionHelper(T0, "note"));
            return (session, settings, hosts, route);
        }

        [Fact]
        public void TraceStartIsStoredAsAMarkerSampleSet()
        {
            using (var storage = new StreamService(folder))
            {
                var (session, settings, hosts, _) = NewSession(storage, "s1", 3, 2);
                session.OpenStub(settings, hosts);
                var samples = session.OpenStore(new PaneTable(), hosts, T0.AddSeconds(1), T0.AddSeconds(2)).ToArray();

                Assert.Equal(4, storage.GenerateAction("s1"));
                Assert.Equal(new[] { false, true }, samples.Select(s => s.IsStartTrace));
            }
        }

        [Fact]
        public void StoredRouteIsReusedByItsRouteID()
        {
            using (var storage = new StreamService(folder))
            {
                var (session, settings, hosts, route) = NewSession(storage, "s1", 1);
                session.OpenStub(settings, hosts);
                var reused = session.ReplaceControl(new PaneTable(), hosts, route.RouteID);

                Assert.Equal(route.DbID, reused.DbID);
                Assert.Null(session.ReplaceControl(new PaneTable(), hosts, route.RouteID + 1));
            }
        }
    }
}
