using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CoreLib;
using Remoting;
using Seldevel.ExceptionManagement;
using Xunit;

namespace Seldevel.Tests.Exceptions
{
    public class ExceptionsTests
    {

        static ExceptionBundle Thrown(string message)
        {
            try
            {
                throw new InvalidOperationException("outer", new AggregateException(new TimeoutException(message)));
            }
            catch (Exception ex)
            {
                return new ExceptionBundle(ex);
            }
        }

        [Fact]
        public async Task An_exception_in_the_service_is_logged_and_reaches_a_subscribed_client()
        {
            Seldevel.Common.RemoteHelper.Init(ConstructType.Server); // registers the ExceptionBundle serializer
            ContractHelper.Init(ConstructType.Server, new[] { typeof(ExceptionsTests).Assembly });
            ContractHelper.Init(ConstructType.Client, new[] { typeof(ExceptionsTests).Assembly });

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new BasicTcpServer(new APIInfo(1, 1), "1.0");
            server.Start(port);
            var boundary = new BuilderInvoker(server);
            var logPath = Path.Combine(Path.GetTempPath(), "seldevel-exceptions-" + Guid.NewGuid().ToString("N") + ".json");
            using var log = new WindowDictionary(logPath, path => { });

            var client = new BasicTcpClient(new APIInfo(1, 1));
            for (int attempt = 0; ; attempt++)
            {
                try { await client.ConnectAsync(port, 5000); break; }
                catch (SocketException) when (attempt < 50) { await Task.Delay(100); client = new BasicTcpClient(new APIInfo(1, 1)); }
            }
            var notices = new StubStream(client.GetSingletonServiceIDByName(nameof(IBoundaryExceptionService)), client);
            var received = new TaskCompletionSource<ExceptionBundle>();
            notices.StrandedServerException += bundle => received.TrySetResult(bundle);
            await Task.Delay(200);

            var thrown = Thrown("no reply in time");
            log.RemoveAspect(thrown);
            boundary.JoinDisk(thrown);

            var notice = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(notice.WasServiceBoundaryException);
            Assert.Equal(typeof(InvalidOperationException).FullName, notice.ExceptionType);
            Assert.Equal(new[] { "[System.TimeoutException] no reply in time", "[System.InvalidOperationException] outer" }, notice.ExceptionMessages);
            var logged = log.LoadSolution(-1).Single();
            Assert.Equal(thrown.StackTraceHash, logged.StackTraceHash);
        }
    }
}
