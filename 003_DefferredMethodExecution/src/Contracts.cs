using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Formatters;

namespace Remoting
{
    public enum ConstructType
    {
        Unknown,
        Client,
        Server,
        All,
    }

    public delegate object DeserializeFunc(Type type, byte[] bytes);
    public delegate byte[] SerializeFunc(Object obj);
    public delegate Exception FormatJsonToException(string json);
    public delegate string FormatExceptionToJSON(Exception Ex);
    public delegate void EventCallbackHandler(string eventName, object[] args);    
}
