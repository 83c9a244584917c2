/*
 * Runs a loopback TCP server that accepts clients, reads framed requests from each one and hands
 * them to registered services. Each client gets its own async reader loop. The loop parses a
 * 5-byte header, runs the version handshake and puts service calls on a shared queue that up to
 * four dispatcher threads drain. Every outgoing frame goes into one outbox, which a single sender
 * thread consumes in order. The client, service and singleton dictionaries and the cancellation
 * token are shared by all these threads. Shutdown cancels the token first, then completes both
 * queues and closes every client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Remoting
{
    public partial class BasicTcpServer : ServerTransport, IServerTransport
    {
        /// <summary>
        /// Copied into every handshake response.
        /// </summary>
        string _appVersion;
        private TcpListener tcpListener;
        private Task _listenForClientsTask;
        /// <summary>
        /// The server-side contract helper; it supplies the serializer that matches each client's
        /// negotiated API version.
        /// </summary>
        private ContractHelper _contractHelper;

        public event ClientMessageReceivedHandler MessageReceivedEvent;
        public event Action<Message> TraceMessage;
        public event EventHandler<Exception> ContextExceptionEvent;
        public event SocketEventHandler SocketEventOccured;
        public event ClientChangedHandler ClientDisconnectedEvent;
        public event ClientChangedHandler ClientConnectedEvent;
        public event ClientChangedHandler ClientConnectionStartedEvent;


        /// <summary>
        /// Keyed by ContractID, and each incoming message is routed by its Contract field. TryAdd
        /// keeps the first service registered for an ID and ignores later ones.
        /// </summary>
        private ConcurrentDictionary<string, RemotableService> _services = new ConcurrentDictionary<string, RemotableService>();
        /// <summary>
        /// Maps a service name to a ContractID; a copy goes out in every handshake response.
        /// </summary>
        private ConcurrentDictionary<string, string> _serviceSingletons = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Cancelled by Shutdown or StopListeningForClients. Once it is cancelled, the connect,
        /// disconnect, message-received and most exception events are no longer raised.
        /// </summary>
        private CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Every outgoing frame is queued here and written by the single MessageOutboxSender
        /// thread, in the order it was queued.
        /// </summary>
        private BlockingCollection<ServerOutBoxItem> _outbox = new BlockingCollection<ServerOutBoxItem>();
        /// <summary>
        /// Service calls waiting for a dispatcher thread. Several threads drain it, so calls from
        /// one client may run at the same time and finish out of order.
        /// </summary>
        private BlockingCollection<Action> _serviceMessageQueue = new BlockingCollection<Action>();


        /// <summary>
        /// Connected clients keyed by ID. A client is added when its reader starts and removed when
        /// its stream ends or the server shuts down.
        /// </summary>
        ConcurrentDictionary<int, BasicClientInfo> _clients = new ConcurrentDictionary<int, BasicClientInfo>();

        public BasicTcpServer(APIInfo apiInfo, string appVersion)
        {
            APIInfo = apiInfo;
            _appVersion = appVersion;
            _contractHelper = ContractHelper.Instance.Helpers[ConstructType.Server];
        }

        public void Start(int port)
        {
            // Binds to the loopback address only, so only processes on the same machine can
            // connect.
            IPAddress ip = IPAddress.Loopback;
            tcpListener = new TcpListener(ip, port);
            tcpListener.Start(); // here, so that a port already in use fails the caller's Start

            Task.Factory.StartNew(ListenForClients, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(MessageOutboxSender, TaskCreationOptions.LongRunning);
            // Starts one dispatcher per processor, up to four. A 2-processor machine gets two
            // threads, named Thread_1 and Thread_2, and an 8-processor machine gets four.
            for (int i = 0; i < Math.Min(4, Environment.ProcessorCount); i++)
            {
                // Copied into a local so each lambda captures its own number rather than the loop
                // variable that all iterations share.
                int threadNum = i + 1;
                Task.Factory.StartNew( () => ServiceMessageDispatcher(threadNum), TaskCreationOptions.LongRunning);
            }
        }

        void ServiceMessageDispatcher(int threadNum)
        {
            var t = Thread.CurrentThread;
            t.Name = "Remoting/TcpServer/ServiceMessageDispatcher/Thread_" + threadNum;
            // GetConsumingEnumerable ends only after CompleteAdding, once the queue is drained.
            // Shutdown cancels before completing, so this outer check then ends the thread.
            while (!_cancelToken.IsCancellationRequested)
            {

                foreach (var action in _serviceMessageQueue.GetConsumingEnumerable())
                {

                    // An exception from one service call is reported through ContextExceptionEvent
                    // and does not stop the dispatcher.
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
        }

        async Task ListenForClients()
        {
            Thread.CurrentThread.Name = "Remoting/TcpServer/ClientConnectListener";

            try {
                while (!_cancelToken.IsCancellationRequested)
                {
                    // Cancellation is only checked between accepts; a pending accept ends through
                    // one of the exceptions below when the listener is stopped.
                    var tcpClient = await tcpListener.AcceptTcpClientAsync();
                    ClientConnectionStartedEvent?.Invoke(new ClientInfo()
                    {
                        EndPoint = tcpClient.Client.RemoteEndPoint
                    });

                    // Not awaited, so each client's reader runs on its own while this loop goes
                    // back to accepting.
                    ClientReader(tcpClient);
                }
            }
            catch (ObjectDisposedException ) { /* Thrown when tcpListener.Stop() is called */  }
            catch (OperationCanceledException ) { /*Thrown when _cancelToken is cancelled*/ }
            catch (SocketException ) { /* Application is being shut down */ }
            catch (Exception ex)
            {
                // Errors raised after cancellation are treated as part of shutdown and are not
                // reported.
                if (!_cancelToken.IsCancellationRequested)
                    ContextExceptionEvent?.Invoke(this, ex);
            }
            finally
            {
                // Stopping here also covers a loop that ended on an unexpected error.
                tcpListener.Stop();
            }
        }

        async Task ClientReader(TcpClient tcpClient)
        {
            var clientStream = tcpClient.GetStream();

            // Its ID comes from the ClientInfo counter, so it is unique within the process.
            var clientInfo = new BasicClientInfo();
            clientInfo.TcpClient = tcpClient;
            clientInfo.Steam = clientStream;

            if (!_clients.TryAdd(clientInfo.ID, clientInfo))
            {
                ContextExceptionEvent?.Invoke(this, new Exception("Could not add new client to server client dictionary"));
                return;
            }

            // Frame header: byte 0 is the TransportDirective and bytes 1-4 are the payload length
            // as an Int32 in machine byte order. For example, 02 0A 00 00 00 on a little-endian
            // machine is a Message frame with a 10-byte payload.
            byte[] headerBytes = new byte[5];
            while (true)
            {
                try
                {
                    var read = await TransportHelper.ReadBytesAsync(clientStream, headerBytes, headerBytes.Length).ConfigureAwait(false);
                    if (read == -1) //stream ended
                        break;

                    // A frame with an unrecognised directive is still read in full and then
                    // ignored by the switch, which keeps the stream aligned on frame boundaries.
                    var directive = (TransportDirective)headerBytes[0];
                    int messageSize = BitConverter.ToInt32(headerBytes, 1);

                    if (messageSize < 0) //malformed header, the stream cannot be resynchronised
                        break;

                    // A size of zero gives an empty array, not null, so an empty payload still
                    // reaches the switch.
                    var bytes = await ReadPayloadAsync(clientStream, messageSize).ConfigureAwait(false);
                    if (bytes == null) //stream ended
                        break;

                    FireSocketEvent(SocketEventType.Received, null, messageSize);

                    switch (directive)
                    {
                        case TransportDirective.Message:
                            // A message that arrives before a successful handshake is dropped and
                            // the client is asked to handshake, because no serializer can be
                            // chosen without a negotiated version.
                            if (clientInfo.NegotiatedAPI <= 0)
                            {
                                InitHandshake(clientInfo.ID);
                                break;
                            }

                            var serializer = _contractHelper.GetSerializer(clientInfo.NegotiatedAPI);
                            var message = Message.Deserialize(serializer, bytes);
                            TraceMessage?.Invoke(message);

                            if (message == null)
                                break;

                            RemotableService service;
                            if (_services.TryGetValue(message.Contract, out service))
                            {
                                // Answered at once with that error, so the service never sees the
                                // call.
                                if (message.Error != null) //The client threw an error deserializing the method parameters.
                                {
                                    var response = Message.CreateResponse(message, message.Error);
                                    SendMessageAsync(clientInfo.ID, response);
                                }
                                else
                                {
                                    // Queued instead of run here, so a slow service does not hold
                                    // up reading from this client.
                                    _serviceMessageQueue.TryAdd(() =>
                                    {
                                        service.OnMessageReceived(clientInfo, message);
                                    });
                                }
                            }
                            else if (message.Type != MessageType.EventUnscubscribe)
                            {
                                // Unknown contract: the caller gets a response carrying a
                                // ServiceNotFoundException. Unsubscribe messages for a missing
                                // service get no reply.
                                var response = Message.CreateResponse(message, null);
                                var ex = new ServiceNotFoundException(message);
                                response.Error = new RemoteError(ex);
                                SendMessageAsync(clientInfo.ID, response);
                            }

                            if (_cancelToken.IsCancellationRequested)
                                break;
                            // Raised for every decoded message, whether or not a service handled
                            // it.
                            MessageReceivedEvent?.Invoke(clientInfo, message);
                            break;

                        case TransportDirective.Handshake:
                            // A null request gets no reply and leaves the client unnegotiated.
                            var request = HandshakeRequest.Deserialize(bytes);
                            if (request != null)
                                DoHandshakeResponse(clientInfo, request);
                            break;
                    }
                }
                catch (IOException)
                {
                    //Network error
                    //Just assume stream is dead and break out of loop and clean up client
                    break; //Exits the while(true)
                }
                catch (Exception ex)
                {
                    if (!_cancelToken.IsCancellationRequested)
                        ContextExceptionEvent?.Invoke(this, ex);
                    break;
                }
            }

            // Reached on every exit from the loop; it closes the stream and removes the client.
            RemoveClient(clientInfo);
        }

        //Reads the payload in chunks so that memory grows only with the bytes that actually arrive.
        private static async Task<byte[]> ReadPayloadAsync(NetworkStream stream, int size)
        {
            // Sizes up to one chunk are read straight into an exact array. Larger ones are
            // collected chunk by chunk, so 200000 bytes are read as 81920, 81920 and 36160.
            const int chunkSize = 81920;
            if (size <= chunkSize)
            {
                var bytes = new byte[size];
                if (await TransportHelper.ReadBytesAsync(stream, bytes, size).ConfigureAwait(false) == -1)
                    return null;
                return bytes;
            }

            var chunk = new byte[chunkSize];
            using (var payload = new MemoryStream())
            {
                int remaining = size;
                while (remaining > 0)
                {
                    int count = Math.Min(chunkSize, remaining);
                    if (await TransportHelper.ReadBytesAsync(stream, chunk, count).ConfigureAwait(false) == -1)
                        return null;
                    payload.Write(chunk, 0, count);
                    remaining -= count;
                }
                // Copies the collected bytes into an array of exactly the given size.
                return payload.ToArray();
            }
        }

        void FireSocketEvent(SocketEventType type, string message, int bytes, int outboxItems = 0)
        {
            SocketEventOccured?.Invoke(type, message, bytes, outboxItems);
        }

        void MessageOutboxSender()
        {
            Thread.CurrentThread.Name = "Remoting/TcpServer/OutboxSender";

            try
            {
                // Blocks while the outbox is empty, and ends once CompleteAdding has been called
                // and every queued item is sent.
                foreach (var item in _outbox.GetConsumingEnumerable())
                {
                    SendServerOutboxItem(item);
                }
            }
            catch (OperationCanceledException) { /* Reaching here is a normal clean up occurance */ }
        }

        void RemoveAllClients()
        {
            foreach (var client in _clients.Values.ToArray()) // a client may leave meanwhile: no null to remove
                RemoveClient(client);
        }

        void RemoveClient(BasicClientInfo client)
        {
            try
            {
                // Disposing the stream makes a pending read in this client's reader fail, so its
                // loop ends and calls RemoveClient as well.
                client.Steam.Dispose();
            }
            catch { }

            BasicClientInfo c;
            // Only one caller's TryRemove succeeds, so the disconnect event fires at most once per
            // client even though both the reader and Shutdown come here.
            if (_clients.TryRemove(client.ID, out c))
            {
                if (ClientDisconnectedEvent != null && !_cancelToken.IsCancellationRequested)
                    ClientDisconnectedEvent(client);
            }
        }

        void DoHandshakeResponse(ClientInfo client, HandshakeRequest handshake)
        {
            // NegotiateHandshake is inherited; a NegotiatedAPI above zero is treated as success.
            var handshakeResponse = NegotiateHandshake(handshake);
            handshakeResponse.AppVersion = _appVersion;

            if (handshakeResponse.NegotiatedAPI > 0)
            {
                // Setting this lets ClientReader decode the client's later Message frames.
                client.NegotiatedAPI = handshakeResponse.NegotiatedAPI;
                // The client ID is sent only when negotiation succeeded.
                handshakeResponse.ClientID = client.ID;
            }

            // A snapshot copy, so a later registration does not change a response that is already
            // built.
            handshakeResponse.ServiceSingletons = new Dictionary<string, string>(_serviceSingletons);

            // The info text is built only when someone listens.
            if (SocketEventOccured != null)
            {
                string info = "Handshake: ";
                if (handshakeResponse.NegotiatedAPI > 0)
                    info += "Negoiated version " + handshakeResponse.NegotiatedAPI;
                else
                    info += handshakeResponse.Error;

                FireSocketEvent(SocketEventType.General, info, 0);
            }

            var bytes = handshakeResponse.Serialize();
            SendMessageAsync(client.ID, bytes, TransportDirective.Handshake);

            // Raised once the response is queued, not once it is sent, and raised even when
            // negotiation failed.
            if (ClientConnectedEvent != null && !_cancelToken.IsCancellationRequested)
                ClientConnectedEvent(client);
        }

        /// <summary>
        /// Sends a request for the client to initialize their Handshake Request Procedure
        /// </summary>
        void InitHandshake(int clientID)
        {
            SocketEventOccured?.Invoke(SocketEventType.General, "Init Handshake", 0, 0);
            // A Handshake frame with no payload is the server's request that the client start a
            // handshake.
            SendMessageAsync(clientID, (byte[]) null, TransportDirective.Handshake);
        }

        private BasicClientInfo GetClientInfo(int clientID)
        {
            // Null when the client is gone; the callers then drop what they were sending.
            BasicClientInfo client = null;
            _clients.TryGetValue(clientID, out client);
            return client;
        }

        public void SendMessageAsync(int clientID, Message message)
        {
            var client = GetClientInfo(clientID);
            if (client != null)
            {
                // Serialize also stores the serialized arguments on the message object itself.
                var serializer = _contractHelper.GetSerializer(client.NegotiatedAPI);
                var bytes = message.Serialize(serializer);
               
                SendMessageAsync(clientID, bytes, TransportDirective.Message);
                // Fired when the frame is queued, and it reports 0 bytes.
                FireSocketEvent(SocketEventType.SendingMessage, message.FunctionName, 0);
            }
        }

        void SendMessageAsync(int clientID, byte[] bytes, TransportDirective directive)
        {
            var client = GetClientInfo(clientID);
            // Frames for unknown or removed clients are dropped, and so are frames sent after
            // Shutdown has completed the outbox.
            if (client != null && !_outbox.IsAddingCompleted)
            {
                _outbox.Add(new ServerOutBoxItem(client, bytes, directive));
            }
        }

        public ClientInfo FirstClient
        {
            get
            {
                // Dictionary order is unspecified, so this may be any connected client. If the
                // last client leaves between the count check and the lookup, the default pair's
                // null Value is returned.
                if (_clients.Count > 0)
                    return _clients.FirstOrDefault().Value;
                return null;
            }
        }

        public int ClientCount => _clients.Count;

        /// <summary>
        /// Only Shutdown clears tcpListener, so after StopListeningForClients this still reports
        /// true.
        /// </summary>
        public bool IsOpen => tcpListener != null; //Checks if we are currently listening 
        public void Shutdown()
        {
            // Cancelling first stops the disconnect and exception events that closing the clients
            // below would otherwise raise.
            _cancelToken.Cancel();
            // Completing both queues lets the sender and dispatcher threads finish what is already
            // queued and then exit.
            _outbox.CompleteAdding();
            _serviceMessageQueue.CompleteAdding();
            if (tcpListener != null)
            {
                tcpListener.Stop();
                tcpListener = null;
            }

            RemoveAllClients();
        }
        public void Dispose()
        {
            this.Shutdown();
        }

        public void UnregisterRemotable(RemotableService service)
        {
           // Removes whatever is registered under this ContractID, even if it is a different
           // instance.
           _services.TryRemove(service.ContractID, out RemotableService s2);
        }

        public void RegisterRemotable(RemotableService service)
        {
            _services.TryAdd(service.ContractID, service);
        }

        /// <summary>
        /// Only records the name; the service must also go through RegisterRemotable before its
        /// messages are routed. The first mapping for a name is kept.
        /// </summary>
        public void RegisterAsServiceSingleton(string serviceName, RemotableService service)
        {
            _serviceSingletons.TryAdd(serviceName, service.ContractID);
        }

        public void StopListeningForClients()
        {            
            // This uses the same token as Shutdown, so it also silences later disconnect and
            // exception events, while existing clients stay connected.
            _cancelToken.Cancel();
            tcpListener?.Stop();
        }

        public IReadOnlyDictionary<string, string> GetServiceSingletons()
        {
            // A copy, so callers cannot change the server's map.
            return new Dictionary<string, string>(_serviceSingletons);
        }
    }
}
