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
                EndPoint = (value?.Client?.RemoteEndPoint);
            }
        }

        public NetworkStream Steam { get; set; }
    }
}
