/*
 * Wire wrapper for one argument value; only the type name and bytes are protobuf members, so the
 * live object travels only inside the process.
 */
namespace Remoting
{
    [ProtoBuf.ProtoContract]
    public class SerializedArg
    {
        public object Arg;

        [ProtoBuf.ProtoMember(1)]
        public string TypeName;

        [ProtoBuf.ProtoMember(2)]
        public byte[] Bytes;

        /// <summary>
        /// Prefers the in-memory object, and otherwise decodes the bytes by type name; with neither
        /// set it returns null.
        /// </summary>
        public object Deserialize(Serializer serializer)
        {
            object arg = null;
            if(Arg != null)
            {
                arg = Arg;
            }
            else if (Bytes != null)
            {
                arg = serializer.Deserialize(TypeName, Bytes);
            }
            return arg;
        }

        /// <summary>
        /// Fills Bytes and TypeName from Arg using the same naming rules that Deserialize later
        /// resolves.
        /// </summary>
        public void Serialize(Serializer serializer)
        {
            Bytes = serializer.Serialize(Arg, out TypeName);
        }

        public SerializedArg(object arg)
        {
            Arg = arg;
        }

        public SerializedArg()
        {
        }
    }
}
