using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using CoreLib;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Exceptions
{
    public class ExceptionsServiceTests
    {
        [Fact]
        public async Task A_test_exception_in_the_service_is_logged_reaches_a_subscribed_client_and_goes_in_the_support_bundle()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var notices = new StubStream(client.GetSingletonServiceIDByName(nameof(IBoundaryExceptionService)), client);
                var received = new TaskCompletionSource<ExceptionBundle>();
                notices.StrandedServerException += bundle => received.TrySetResult(bundle);
                await Task.Delay(200);

                server.ThrowTextException();

                var notice = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.True(notice.WasServiceBoundaryException);
                Assert.Contains(notice.ExceptionMessages, line => line.Contains(MenuItemInfo.JoinDisk(67710)));
                var logged = service.Host.ExceptionLog.LoadSolution(-1).Single();
                Assert.Equal(notice.StackTraceHash, logged.StackTraceHash);
                using (var logs = new ZipArchive(new System.IO.MemoryStream(service.Host.ExceptionLog.Allocate().ZipData)))
                    Assert.Contains(MenuItemInfo.JoinDisk(67710), new StreamReader(logs.Entries.Single().Open()).ReadToEnd());

                // the support bundle a client asks for carries the service's system state
                using (var report = new ZipArchive(new System.IO.MemoryStream(server.CreateSupportTicketExceptionBundle().ToZip())))
                {
                    var state = JsonConvert.DeserializeObject<ExceptionBundle>(new StreamReader(report.GetEntry("exception_report.json").Open()).ReadToEnd()).SystemState;
                    Assert.Contains(state, line => line.StartsWith("VERSION"));
                    Assert.Contains(state, line => line.StartsWith("NOTICES") && line.Contains("Entitled: Free"));
                }
            }
        }
    }
}
