/*
 * Declares the server transport contract and the delegates its events use, plus the per-client
 * record the server keeps. ClientInfo takes its ID from a static counter, so each client object
 * created in the process gets a distinct, increasing number starting at 1.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Remoting
{
    public delegate void ClientMessageReceivedHandler(ClientInfo info, Message message);
    /// <summary>
    /// In BasicTcpServer's Received events, bytes is the payload length.
    /// </summary>
    public delegate void SocketEventHandler(SocketEventType type, string eventMessage, int bytes, int outboxItems);
    public delegate void ClientChangedHandler(ClientInfo client);

    public enum SocketEventType
    {
        Sent,
        Received,
        General,
        SendingMessage,
    }

    public interface IServerTransport : IDisposable
    {
        event Action<Message> TraceMessage;
        event ClientMessageReceivedHandler MessageReceivedEvent;
        event EventHandler<Exception> ContextExceptionEvent;
        event SocketEventHandler SocketEventOccured;
        event ClientChangedHandler ClientDisconnectedEvent;
        event ClientChangedHandler ClientConnectedEvent;
        event ClientChangedHandler ClientConnectionStartedEvent;

        void SendMessageAsync(int clientID, Message message);
        void RegisterRemotable(RemotableService service);
        void UnregisterRemotable(RemotableService service);

        void RegisterAsServiceSingleton(string serviceName, RemotableService service);

        void Shutdown();
        void StopListeningForClients();

    }
}

namespace Remoting
{
    /// <summary>A client as the server sees it.</summary>
    public class ClientInfo
    {
        /// <summary>
        /// Shared by every ClientInfo; Interlocked keeps IDs distinct even when clients are created
        /// on several threads at once.
        /// </summary>
        static int _lastID;

        public int ID { get; }
        public System.Net.EndPoint EndPoint { get; set; }
        /// <summary>
        /// Zero until a handshake succeeds; BasicTcpServer does not decode Message frames while it
        /// is zero or less.
        /// </summary>
        public int NegotiatedAPI { get; set; }

        public ClientInfo()
        {
            ID = System.Threading.Interlocked.Increment(ref _lastID);
        }
    }
}
