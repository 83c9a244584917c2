/*
 * Declares what a client-side transport offers: sending messages, received, trace, exception and
 * connection-state events, registering remotable objects and dispatching actions.
 */
using System;

namespace Remoting
{
    public delegate void ConnectionChangedHandler(IClientTransport transport, ConnectionState state);
    public enum ConnectionState
    {
        Connected,
        GracefullyDisconnected,
        ForcefullyDisconnected,
        /// <summary>
        /// As an alias it is equal to ForcefullyDisconnected, so a switch cannot list both as
        /// separate cases.
        /// </summary>
        Disconnected = ForcefullyDisconnected, // the connection was lost (ServerConnection raises ForcefullyDisconnected on it)
    }

    /// <summary>
    /// Interface for a Transport Layer used by a client.
    /// </summary>
    public interface IClientTransport : IDisposable
    {
        event Action<Message> TraceMessage;
        event MessageReceivedHandler MessageReceivedEvent;
        event EventHandler<Exception> ContextExceptionEvent;
        event ConnectionChangedHandler ConnectionChangedEvent;

        void SendMessageAsync(Message message);
        bool IsConnected { get; }
        string GetAddress();

        void Disconnect();
        void RegisterRemotable(Remotable service);

        void UnregisterRemotable(Remotable service);

        void DispatchAction(Action action);

        string GetSingletonServiceIDByName(string name);
    }
}
