/*
 * Exception types for remoting failures: a call on a contract no service is registered for, an
 * error reported as text, a type name deserialization cannot resolve (the name is kept on the
 * exception), and a refused or unreachable service.
 */
using System;

namespace Remoting
{
    public class ServiceNotFoundException : Exception
    {
        /// <summary>
        /// The text is built from the failed message's type, function name and contract.
        /// </summary>
        public ServiceNotFoundException(Message message)
            : base(string.Format("Attempted to \"{0}: {1}\" on a missing contract {2}", message.Type, message.FunctionName, message.Contract))
        {
        }
    }

    public class RemoteException : Exception
    {
        public RemoteException(string message) : base(message) { }
    }

    public class TypeDeserializationException : Exception
    {
        public string UnknownTypeName { get; private set; }

        public TypeDeserializationException(string typeName) : base(string.Format("Could not deserialize into unknown type {0}", typeName))
        {
            // Kept so a handler can read which type name failed without parsing the message text.
            UnknownTypeName = typeName;
        }
    }

    /// <summary>The service refused this client (handshake) or cannot be reached.</summary>
    public class RemotingAccessException : Exception
    {
        public RemotingAccessException(string message) : base(message) { }
    }
}
