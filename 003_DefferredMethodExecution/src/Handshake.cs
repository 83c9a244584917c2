using System;
using System.Collections.Generic;
using System.IO;

namespace Remoting
{
    /// <summary>The first frame a client sends: the versions it speaks.</summary>
    [ProtoBuf.ProtoContract]
    public class HandshakeRequest
    {
        [ProtoBuf.ProtoMember(1)]
        public int RemotingVersion { get; set; } = 1;

        [ProtoBuf.ProtoMember(2)]
        public int APIVersion { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public int LowestAPIVersion { get; set; }

        public byte[] Serialize() => HandshakeHelper.Serialize(this);

        public static HandshakeRequest Deserialize(byte[] bytes) => HandshakeHelper.Deserialize<HandshakeRequest>(bytes);
    }

    /// <summary>The server's answer: the negotiated API (0 and an error when refused), the client's ID and the singleton services.</summary>
    [ProtoBuf.ProtoContract]
    public class HandshakeResponse
    {
        [ProtoBuf.ProtoMember(1)]
        public int NegotiatedAPI { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public string Error { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public string AppVersion { get; set; }

        [ProtoBuf.ProtoMember(4)]
        public int ClientID { get; set; }

        [ProtoBuf.ProtoMember(5)]
        public Dictionary<string, string> ServiceSingletons { get; set; } = new Dictionary<string, string>();

        public byte[] Serialize() => HandshakeHelper.Serialize(this);

        public static HandshakeResponse Deserialize(byte[] bytes) => HandshakeHelper.Deserialize<HandshakeResponse>(bytes);
    }

    static class HandshakeHelper
    {
        public static byte[] Serialize<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] bytes) where T : class
        {
            if (bytes == null || bytes.Length == 0)
                return null;
            try
            {
                using (var stream = new MemoryStream(bytes))
                    return ProtoBuf.Serializer.Deserialize<T>(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
