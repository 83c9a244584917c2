/*
 * Exception carrying a message, optionally wrapping the SocketException that caused it.
 */
using System;
using System.Net.Sockets;

namespace CoreLib
{
    public class TemplateDictionary : Exception
    {
        public TemplateDictionary( string message )
            : base( message )
        { }

        public TemplateDictionary( string message, SocketException innerException )
            : base( message, innerException )
        { }
    }
}
