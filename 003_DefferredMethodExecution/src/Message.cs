/*
 * Defines the message exchanged between client and server and its protobuf encoding. Arguments are
 * held as objects in Args. The negotiated-version serializer turns them into SerializedArg entries
 * just before encoding, and they are turned back after decoding, so only SerializedArgs reach the
 * wire. Exceptions travel as RemoteError, which keeps the type name, the text and an optional JSON
 * form produced by the formatter hooks on RemotableBase.
 */
using System;
using System.IO;
using System.Linq;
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

namespace Remoting
{
    /// <summary>
    /// One call, reply or event between a client and the server. The arguments travel as
    /// <see cref="SerializedArg"/>s written by the contract serializer of the negotiated API.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Message
    {
        /// <summary>
        /// Shared by all messages in the process; Interlocked gives unique IDs starting at 1, even
        /// across threads.
        /// </summary>
        static int _lastMessageID;

        [ProtoBuf.ProtoMember(1)]
        public MessageType Type { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public string Contract { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public string FunctionName { get; set; }

        [ProtoBuf.ProtoMember(4)]
        public int MessageID { get; set; }

        [ProtoBuf.ProtoMember(5)]
        public SerializedArg[] SerializedArgs { get; set; }

        [ProtoBuf.ProtoMember(6)]
        public RemoteError Error { get; set; }

        /// <summary>
        /// Not a ProtoMember: Serialize turns it into SerializedArgs and Deserialize rebuilds it
        /// from them.
        /// </summary>
        public object[] Args { get; set; }

        public Message()
        {
        }

        public Message(MessageType type, string contract, string functionName, params object[] args)
        {
            Type = type;
            Contract = contract;
            FunctionName = functionName;
            // Passing a lone null for args binds args itself to null, so the message gets an empty
            // list, not one null argument.
            Args = args ?? new object[0];
            MessageID = System.Threading.Interlocked.Increment(ref _lastMessageID);
        }

        /// <summary>
        /// The response keeps the request's MessageID so the two can be matched. A RemoteError
        /// result becomes Error with no arguments. Any other result, null included, becomes the
        /// single argument, so a result of 5 gives Args = [5].
        /// </summary>
        public static Message CreateResponse(Message request, object result)
        {
            var response = new Message
            {
                Type = MessageType.Response,
                Contract = request.Contract,
                FunctionName = request.FunctionName,
                MessageID = request.MessageID,
            };
            if (result is RemoteError error)
            {
                response.Error = error;
                response.Args = new object[0];
            }
            else
            {
                response.Args = new[] { result };
            }
            return response;
        }

        public object GetSingleResult()
        {
            // Null for a response with no arguments, such as an error response.
            return Args != null && Args.Length > 0 ? Args[0] : null;
        }

        public byte[] Serialize(Serializer serializer)
        {
            // Overwrites SerializedArgs on this instance every time, and a null Args is encoded as
            // no arguments.
            SerializedArgs = (Args ?? new object[0]).Select(arg =>
            {
                var serialized = new SerializedArg(arg);
                serialized.Serialize(serializer);
                return serialized;
            }).ToArray();

            using (var stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>Reads a message; null when the bytes are not one. An argument that cannot be read sets <see cref="Error"/>.</summary>
        public static Message Deserialize(Serializer serializer, byte[] bytes)
        {
            Message message;
            try
            {
                using (var stream = new MemoryStream(bytes ?? new byte[0]))
                    message = ProtoBuf.Serializer.Deserialize<Message>(stream);
            }
            catch (Exception)
            {
                // Bytes that are not a valid message give null instead of an exception;
                // ClientReader then drops the frame.
                return null;
            }

            var args = message.SerializedArgs ?? new SerializedArg[0];
            message.Args = new object[args.Length];
            try
            {
                // The first argument that fails stops the loop. Earlier entries keep their values,
                // that entry and later ones stay null, and Error describes the failure.
                for (int i = 0; i < args.Length; i++)
                    message.Args[i] = args[i].Deserialize(serializer);
            }
            catch (Exception ex)
            {
                message.Error = new RemoteError(ex);
            }
            return message;
        }
    }

    /// <summary>An exception that crossed the wire.</summary>
    [ProtoBuf.ProtoContract]
    public class RemoteError
    {
        [ProtoBuf.ProtoMember(1)]
        public string TypeName { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public string Message { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public string Json { get; set; }

        public RemoteError()
        {
        }

        public RemoteError(Exception exception)
        {
            // Unwrapping stops at a TargetInvocationException that has no inner exception.
            while (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                exception = exception.InnerException; // the method's own exception, not reflection's wrapper
            TypeName = exception.GetType().FullName;
            Message = exception.Message;
            // Json stays null when no formatter is set.
            Json = RemotableBase.ServerExceptionFormatter?.Invoke(exception);
        }

        public Exception GetException()
        {
            // Without JSON or an unformatter, only the text survives, as a RemoteException;
            // TypeName is not used.
            if (Json != null && RemotableBase.ServerExceptionUnformatter != null)
                return RemotableBase.ServerExceptionUnformatter(Json);
            return new RemoteException(Message);
        }
    }
}
