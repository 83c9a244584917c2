using System.Collections.Concurrent;

namespace Remoting
{
    public delegate void MessageReceivedHandler(Message message);
    public enum MessageType
    {
        InvokeFunction,
        EventSubscribe,
        EventUnscubscribe,
        InvokeEvent,
        Response,
        ServerNotification,
    }
}
