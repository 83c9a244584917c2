using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class BulkAddTests
    {
        [Fact]
        public async Task A_list_of_targets_is_resolved_added_as_traces_and_started_and_an_unresolvable_one_refused()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var bulk = new DomainSerializer(new PcitureManager(), new[] { "127.0.0.1", "localhost", "no-such-host.invalid" }, new ServerFactory(server), TimeSpan.FromSeconds(5), null);
                var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
                bulk.Allocate += (message, ex) => errors.Enqueue(message);
                await bulk.OpenStub();
                await bulk.BatchTask.WaitAsync(TimeSpan.FromSeconds(20));
                await Task.Yield(); // off the batch's thread: it starts the traces after the batch ends

                Assert.Contains("Resolving no-such-host.invalid failed", Assert.Single(errors));
                var sessions = server.GetCollectorSessionData();
                Assert.Equal(2, sessions.Length);
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (sessions.Any(s => server.GetCollectorByID(s.CollectorID).GetStatus() != CollectorStatus.Running) && DateTime.UtcNow < deadline)
                    Thread.Sleep(100);
                Assert.All(sessions, s => Assert.Equal(CollectorStatus.Running, server.GetCollectorByID(s.CollectorID).GetStatus()));
            }
        }
    }
}
