/*
 * Server-side pieces of the plain TCP transport: an outbox item bound to its target client, client
 * info that follows the client's socket endpoint, and the routine that writes one framed message
 * to a client's stream.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Remoting
{
    class ServerOutBoxItem : OutboxItem
    {
        public BasicClientInfo Client;

        public ServerOutBoxItem(BasicClientInfo client, byte[] bytes, TransportDirective directive) : base(bytes, directive)
        {
            Client = client;
        }
    }

    class BasicClientInfo : ClientInfo
    {
        private TcpClient _tcpClient;

        public TcpClient TcpClient
        {
            get
            {
                return _tcpClient;
            }
            set
            {
                _tcpClient = value;
                // The endpoint follows the socket, and becomes null when the client or its socket
                // is null.
                EndPoint = (value?.Client?.RemoteEndPoint);
            }
        }

        public NetworkStream Steam { get; set; }
    }

    public partial class BasicTcpServer
    {
        //Writes one frame: the directive, the payload length (Int32, little endian), then the payload.
        void SendServerOutboxItem(ServerOutBoxItem item)
        {
            // Null payloads go out as a zero-length frame. Example: a 3-byte payload makes an
            // 8-byte frame, with the directive byte, 4 length bytes holding 3, and the 3 bytes.
            var bytes = item.Bytes ?? new byte[0];
            var frame = new byte[5 + bytes.Length];
            frame[0] = (byte)item.Directive;
            System.BitConverter.TryWriteBytes(new System.Span<byte>(frame, 1, 4), bytes.Length);
            System.Buffer.BlockCopy(bytes, 0, frame, 5, bytes.Length);
            try
            {
                item.Client.Steam.Write(frame, 0, frame.Length);
                // The event reports the payload length rather than the frame length, together with
                // the current outbox size.
                FireSocketEvent(SocketEventType.Sent, null, bytes.Length, _outbox.Count);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.ObjectDisposedException)
            {
                // A broken or closed stream drops the client instead of raising; other exceptions
                // still propagate.
                RemoveClient(item.Client);
            }
        }
    }
}
