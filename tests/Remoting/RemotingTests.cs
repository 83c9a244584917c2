using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Remoting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seldevel.Tests.Remoting
{
    [Contract(1)]
    public interface IEchoItem
    {
        [Member(1)] string Name { get; set; }
        [Member(2)] int Count { get; set; }
    }

    [ConstructClass(ConstructType.All)]
    public class EchoItem : IEchoItem
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    public delegate void EchoedHandler(IEchoItem item);

    public interface IEchoService
    {
        event EchoedHandler Echoed;
        IEchoItem Echo(IEchoItem item);
        Task<int> CountAsync(string text);
        void Fail(string message);
    }

    public class EchoService : RemotableService, IEchoService
    {
        public EchoService(IServerTransport transport) : base(transport, nameof(IEchoService), true) { }

        public event EchoedHandler Echoed;

        public IEchoItem Echo(IEchoItem item)
        {
            var echo = new EchoItem { Name = item.Name + "!", Count = item.Count + 1 };
            Echoed?.Invoke(echo);
            return echo;
        }

        public Task<int> CountAsync(string text) => Task.FromResult(text.Length);

        public void Fail(string message) => throw new InvalidOperationException(message);
    }

    public class EchoProxy : Remotable, IEchoService
    {
        public EchoProxy(string contractID, IClientTransport transport) : base(contractID, transport) { }

        public event EchoedHandler Echoed { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }

        public IEchoItem Echo(IEchoItem item) => DoRemoteFunction<IEchoItem>(GetMemberName((ref EchoProxy x) => x.Echo), item);

        public Task<int> CountAsync(string text) => DoRemoteFunctionAsync<int>(nameof(CountAsync), text);

        public void Fail(string message) => DoRemoteFunction(nameof(Fail), message);
    }

    public sealed class LoopbackServer : IDisposable
    {
        public BasicTcpServer Server { get; }
        public int Port { get; }

        public LoopbackServer(APIInfo api)
        {
            ContractHelper.Init(ConstructType.Server, new[] { typeof(LoopbackServer).Assembly });
            ContractHelper.Init(ConstructType.Client, new[] { typeof(LoopbackServer).Assembly });
            Port = Engine.RunningService.FreePort();
            Server = new BasicTcpServer(api, "1.2.3");
            Server.Start(Port);
        }

        public async Task<BasicTcpClient> ConnectAsync(APIInfo api)
        {
            for (int attempt = 0; ; attempt++)
            {
                var client = new BasicTcpClient(api);
                try
                {
                    await client.ConnectAsync(Port, 5000);
                    return client;
                }
                catch (SocketException) when (attempt < 50)
                {
                    await Task.Delay(100); // the listener starts on its own thread
                }
            }
        }

        public void Dispose() => Server.Dispose();
    }

    public class RemotingTests
    {
        [Fact]
        public async Task A_call_returns_its_value_and_an_event_reaches_the_subscribed_client()
        {
            using var host = new LoopbackServer(new APIInfo(1, 1));
            new EchoService(host.Server);
            using var client = await host.ConnectAsync(new APIInfo(1, 1));
            Assert.Equal("1.2.3", client.AppVersion);

            var proxy = new EchoProxy(client.GetSingletonServiceIDByName(nameof(IEchoService)), client);
            var echoed = new TaskCompletionSource<IEchoItem>();
            proxy.Echoed += item => echoed.TrySetResult(item);
            await Task.Delay(200); // the subscription travels before the call

            var reply = proxy.Echo(new EchoItem { Name = "hop", Count = 41 });

            Assert.IsType<EchoItem>(reply);
            Assert.Equal("hop!", reply.Name);
            Assert.Equal(42, reply.Count);
            Assert.Equal(4, await proxy.CountAsync("four"));
            var fired = await echoed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("hop!", fired.Name);
        }

        [Fact]
        public async Task A_client_outside_the_servers_API_range_is_refused_with_the_servers_message()
        {
            using var host = new LoopbackServer(new APIInfo(3, 2));
            var refused = await Assert.ThrowsAsync<RemotingAccessException>(() => host.ConnectAsync(new APIInfo(1, 1)));
            Assert.Equal("Client/Server versions are incompatible", refused.Message);

            using var older = await host.ConnectAsync(new APIInfo(2, 1)); // within the range: the lower version is taken
            Assert.Equal(2, older.NegotiatedAPI);
        }

        [Fact]
        public async Task Errors_on_the_server_come_back_as_exceptions_and_a_lost_server_is_seen()
        {
            using var host = new LoopbackServer(new APIInfo(1, 1));
            new EchoService(host.Server);
            var client = await host.ConnectAsync(new APIInfo(1, 1));
            var proxy = new EchoProxy(client.GetSingletonServiceIDByName(nameof(IEchoService)), client);

            var error = Assert.Throws<RemoteException>(() => proxy.Fail("no route to host"));
            Assert.Equal("no route to host", error.Message);

            var missing = new EchoProxy("IEchoService-unknown", client);
            var notFound = Assert.Throws<RemoteException>(() => missing.Echo(new EchoItem()));
            Assert.Contains("missing contract", notFound.Message);

            var lost = new TaskCompletionSource<ConnectionState>();
            client.ConnectionChangedEvent += (t, state) => lost.TrySetResult(state);
            host.Server.Shutdown();
            Assert.Equal(ConnectionState.ForcefullyDisconnected, await lost.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.False(client.IsConnected);
        }
    }
}
