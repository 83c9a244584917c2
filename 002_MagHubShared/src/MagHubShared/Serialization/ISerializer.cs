/*
 * Packs objects into byte arrays and unpacks them by a runtime Type or a generic type, or reads
 * them from a stream.
 */
using System;
using System.IO;

namespace MagHubShared.Serialization
{
    public interface ISerializer
    {
        byte[] Pack(object item);
        byte[] Pack(Type type, object item);
        object Unpack(Type t, byte[] data);
        T Unpack<T>(byte[] buffer);
        T Unpack<T>(Stream stream);
    }
}
