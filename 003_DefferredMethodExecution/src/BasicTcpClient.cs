using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// The client side of <see cref="BasicTcpServer"/>: connects to a loopback port, shakes hands
    /// (API version negotiation), then carries the messages of the registered <see cref="Remotable"/>s.
    /// </summary>
    public class BasicTcpClient : IClientTransport
    {
        private readonly APIInfo _apiInfo;
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<string, Remotable[]> _remotables = new ConcurrentDictionary<string, Remotable[]>(); // every proxy of a contract, the newest last
        private readonly BlockingCollection<Action> _dispatchQueue = new BlockingCollection<Action>();
        private TaskCompletionSource<HandshakeResponse> _handshake;
        private Dictionary<string, string> _serviceSingletons = new Dictionary<string, string>();
        private int _port;
        private bool _disconnecting;

        public event Action<Message> TraceMessage;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event EventHandler<Exception> ContextExceptionEvent;
        public event ConnectionChangedHandler ConnectionChangedEvent;

        public bool IsConnected { get; private set; }
        public int ClientID { get; private set; }
        public int NegotiatedAPI { get; private set; }
        public string AppVersion { get; private set; }

        public BasicTcpClient(APIInfo apiInfo)
        {
            _apiInfo = apiInfo;
            var dispatcher = new Thread(DispatchLoop) { IsBackground = true, Name = "Remoting/TcpClient/Dispatcher" };
            dispatcher.Start();
        }

        /// <summary>Connects to the service on this machine's <paramref name="port"/>; a refused handshake throws <see cref="RemotingAccessException"/> with the server's reason.</summary>
        public async Task ConnectAsync(int port, int timeoutMilliseconds = 10000)
        {
            _port = port;
            _disconnecting = false;
            _tcpClient = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            await _tcpClient.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
            _stream = _tcpClient.GetStream();
            _handshake = new TaskCompletionSource<HandshakeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

            var reader = new Thread(ReadLoop) { IsBackground = true, Name = "Remoting/TcpClient/Reader" };
            reader.Start();
            SendHandshakeRequest();

            var done = await Task.WhenAny(_handshake.Task, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false);
            if (done != _handshake.Task)
            {
                Close();
                throw new RemotingAccessException("No handshake from the service on port " + port);
            }

            var response = _handshake.Task.Result;
            if (response == null || response.NegotiatedAPI <= 0)
            {
                Close();
                throw new RemotingAccessException(response?.Error ?? "The service closed the connection");
            }

            NegotiatedAPI = response.NegotiatedAPI;
            ClientID = response.ClientID;
            AppVersion = response.AppVersion;
            _serviceSingletons = response.ServiceSingletons ?? new Dictionary<string, string>();
            IsConnected = true;
            ConnectionChangedEvent?.Invoke(this, ConnectionState.Connected);
        }

        private void SendHandshakeRequest()
        {
            var request = new HandshakeRequest { APIVersion = _apiInfo.APIVersion, LowestAPIVersion = _apiInfo.LowestAPIVersion };
            Write(TransportDirective.Handshake, request.Serialize());
        }

        private void ReadLoop()
        {
            var stream = _stream;
            var header = new byte[5];
            try
            {
                while (true)
                {
                    if (TransportHelper.ReadBytes(stream, header, header.Length) == -1)
                        break;
                    var directive = (TransportDirective)header[0];
                    int size = BitConverter.ToInt32(header, 1);
                    if (size < 0)
                        break;
                    var bytes = new byte[size];
                    if (TransportHelper.ReadBytes(stream, bytes, size) == -1)
                        break;

                    if (directive == TransportDirective.Handshake)
                    {
                        if (size == 0) // the server asks for our handshake again
                            SendHandshakeRequest();
                        else
                        {
                            var response = HandshakeResponse.Deserialize(bytes);
                            if (response != null && response.NegotiatedAPI > 0)
                                NegotiatedAPI = response.NegotiatedAPI;
                            _handshake?.TrySetResult(response);
                        }
                    }
                    else if (directive == TransportDirective.Message && NegotiatedAPI > 0)
                    {
                        OnMessage(bytes);
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }

            _handshake?.TrySetResult(null);
            bool wasConnected = IsConnected;
            IsConnected = false;
            if (wasConnected)
                ConnectionChangedEvent?.Invoke(this, _disconnecting ? ConnectionState.GracefullyDisconnected : ConnectionState.ForcefullyDisconnected);
        }

        private void OnMessage(byte[] bytes)
        {
            try
            {
                var message = Message.Deserialize(ContractHelper.Instance.Helpers[ConstructType.Client].GetSerializer(NegotiatedAPI), bytes);
                if (message == null)
                    return;
                TraceMessage?.Invoke(message);
                MessageReceivedEvent?.Invoke(message);
                if (message.Contract != null && _remotables.TryGetValue(message.Contract, out var held) && held.Length > 0)
                {
                    var remotable = held[held.Length - 1];
                    if (message.Type == MessageType.Response) // to the proxy that called; the waiting caller goes on off this reader, which must stay free to read
                        Task.Run(() => (Array.Find(held, r => r.IsWaitingFor(message.MessageID)) ?? remotable).ReceivedMessage(message));
                    else
                        remotable.ReceivedMessage(message);
                }
            }
            catch (Exception ex)
            {
                ContextExceptionEvent?.Invoke(this, ex);
            }
        }

        public void SendMessageAsync(Message message)
        {
            var bytes = message.Serialize(ContractHelper.Instance.Helpers[ConstructType.Client].GetSerializer(NegotiatedAPI));
            Write(TransportDirective.Message, bytes);
        }

        private void Write(TransportDirective directive, byte[] bytes)
        {
            var frame = new byte[5 + bytes.Length];
            frame[0] = (byte)directive;
            BitConverter.TryWriteBytes(new Span<byte>(frame, 1, 4), bytes.Length);
            Buffer.BlockCopy(bytes, 0, frame, 5, bytes.Length);
            lock (_writeLock)
                _stream.Write(frame, 0, frame.Length);
        }

        public string GetAddress()
        {
            return IPAddress.Loopback + ":" + _port;
        }

        public void Disconnect()
        {
            _disconnecting = true;
            Close();
        }

        private void Close()
        {
            try { _stream?.Dispose(); } catch { }
            try { _tcpClient?.Close(); } catch { }
        }

        public void RegisterRemotable(Remotable service)
        {
            _remotables.AddOrUpdate(service.ContractID, _ => new[] { service }, (_, held) => Array.IndexOf(held, service) < 0 ? [.. held, service] : held);
        }

        public void UnregisterRemotable(Remotable service)
        {
            _remotables.AddOrUpdate(service.ContractID, _ => [], (_, held) => Array.FindAll(held, r => r != service));
        }

        public void DispatchAction(Action action)
        {
            _dispatchQueue.Add(action);
        }

        private void DispatchLoop()
        {
            foreach (var action in _dispatchQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ContextExceptionEvent?.Invoke(this, ex);
                }
            }
        }

        public string GetSingletonServiceIDByName(string name)
        {
            _serviceSingletons.TryGetValue(name, out var id);
            return id;
        }

        public void Dispose()
        {
            Disconnect();
            _dispatchQueue.CompleteAdding();
        }
    }
}
