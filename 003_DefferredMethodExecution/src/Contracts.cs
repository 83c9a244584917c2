using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Formatters;

namespace Remoting
{
    /// <summary>
    /// Unknown 0, Client 1, Server 2, All 3 = Client | Server, so HasFlag(Client) is true for All.
    /// Each alias below is only a second name for one of these values. ToString and switch cases
    /// see just the value, and a switch cannot list both Server and Pointer.
    /// </summary>
    [Flags]
    public enum ConstructType
    {
        Unknown,
        Client,
        Server,
        All,

        // The names the classes use for the sides above.
        Always = Client,
        Pointer = Server,
        Serialized = All,
        DefaultConstructor = All,
        External = All,
        ByValue = All,
        BinaryMessagePack = All,
        SERVERSERIAL = All,
        ReadOnly = All,
        PerClient = All,
        Full = All,
        ClientInstance = All,
        AsyncInvoke = All,
        Internal = Unknown, // stands in for its surrogate on the wire, never constructed from it
    }

    /// <summary>A type that travels in remote calls; the number is the API version that brought it.</summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Class)]
    public class Contract : Attribute
    {
        public int Version { get; }
        public Contract(int version) { Version = version; }
    }

    /// <summary>The class a contract interface is constructed as on the given side.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConstructClass : Attribute
    {
        public ConstructType Type { get; }
        public ConstructClass(ConstructType type) { Type = type; }
    }

    /// <summary>A contract member and its field number on the wire.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Member : Attribute
    {
        public int MemberID { get; }
        public Member(int order) { MemberID = order; }
    }

    /// <summary>The type sent in place of this one.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HasSurrogateType : Attribute
    {
        public Type SurrogateType { get; }
        public HasSurrogateType(Type surrogateType) { SurrogateType = surrogateType; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class BeforeSerialize : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class AfterDeserialize : Attribute { }

    public delegate object DeserializeFunc(Type type, byte[] bytes);
    public delegate byte[] SerializeFunc(Object obj);
    public delegate Exception FormatJsonToException(string json);
    public delegate string FormatExceptionToJSON(Exception Ex);
    public delegate void EventCallbackHandler(string eventName, object[] args);    
}
