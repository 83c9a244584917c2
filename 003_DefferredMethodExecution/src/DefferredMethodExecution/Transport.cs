/*
 * Raw byte payloads queued for sending or received, each outgoing one tagged with its transport
 * directive.
 */
using System.Threading.Tasks.Dataflow;

namespace Remoting
{
    class OutboxItem
    {
        public TransportDirective Directive;
        public byte[] Bytes;

        /// <summary>
        /// Without a directive, the item is sent as an ordinary message.
        /// </summary>
        public OutboxItem(byte[] bytes, TransportDirective directive = TransportDirective.Message)
        {
            Directive = directive;
            Bytes = bytes;
        }
    }

    class InboxItem
    {
        public byte[] Bytes;
    }
}
