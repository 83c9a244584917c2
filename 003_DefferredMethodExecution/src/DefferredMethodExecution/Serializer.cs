/*
 * Wraps a protobuf-net RuntimeTypeModel built from one API version's types, and writes and reads
 * objects as bytes plus a type name. The constructor registers each versioned type with its
 * surrogate, its lifecycle callbacks, an optional concrete subtype, and its [Member] properties
 * under their member IDs. Serialize picks the wire name: the contract interface name for
 * registered concrete types, the short name when the version registry resolves it back to the same
 * type, otherwise the full name. Deserialize resolves that name the same way. IPAddress and Uri
 * bypass protobuf through static custom serializers shared by all instances.
 */
using ProtoBuf.Meta;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Remoting
{
    public class Serializer
    {
        public int Version;
        private RuntimeTypeModel _model;
        /// <summary>
        /// Maps a type to the surrogate protobuf-net writes in its place, so Serialize names and
        /// looks up the surrogate type.
        /// </summary>
        private Dictionary<Type, Type> _surrogateCheckMap = new Dictionary<Type, Type>();
        /// <summary>
        /// Maps a concrete type to the interface it is sent as, so the receiver can resolve the
        /// interface name.
        /// </summary>
        private Dictionary<Type, Type> _constructToInterfaceMap;
        private Dictionary<string, Type> _registerdTypes;

        public Serializer(VersionInfo versionInfo, 
            Dictionary<Type, Type> subTypes, 
            Dictionary<string, Type> registerdTypes, 
            IEnumerable<Type> surrogateTypes
            )
        {
            _registerdTypes = registerdTypes;

            _model = TypeModel.Create();
            _model.AllowParseableTypes = true;
            _constructToInterfaceMap = new Dictionary<Type, Type>();

            Version = versionInfo.Version;
            foreach(Type type in versionInfo.Types)
            {
                var meta = _model.Add(type, true);
                ApplySurrogate(type, meta);

                // check for attribute methods
                meta.Callbacks.BeforeSerialize = type.GetTypeInfo().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(BeforeSerialize), false));
                meta.Callbacks.AfterDeserialize = type.GetTypeInfo().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(AfterDeserialize), false));

                // check for subtype, interfaces will always need one (abstract objects might too)
                if (subTypes.TryGetValue(type, out Type construct) && construct != null)
                {
                    // Field number 1000 is the tag for the concrete subtype, so a value declared
                    // as the interface can carry the concrete object.
                    meta.AddSubType(1000, construct);
                    _constructToInterfaceMap.Add(construct, type);
                }
                else if(type.GetTypeInfo().IsInterface)
                {
                    throw new Exception("Interface <" + type.Name + "> is missing contruct type");
                }

                foreach (PropertyInfo property in type.GetTypeInfo().GetProperties().Where(prop => prop.IsDefined(typeof(Member), false)))
                {
                    var attr = property.GetCustomAttribute<Member>();
                    // The property's MemberID becomes its protobuf field number, so these IDs must
                    // stay unique and stable within a type for the versions to agree.
                    meta.Add(attr.MemberID, property.Name);
                }
            }
            // Surrogate types not already in the version list are added without default field
            // inference, keeping only what their surrogate setup supplies.
            foreach(var type in surrogateTypes)
            {
                if(!_model.IsDefined(type))
                {
                    var meta = _model.Add(type, false);
                    ApplySurrogate(type, meta);
                }
            }
        }

        private void ApplySurrogate(Type type, MetaType metaType)
        {
            var attr = type.GetTypeInfo().GetCustomAttribute<HasSurrogateType>();
            if (attr != null)
            {
                if (!_model.IsDefined(attr.SurrogateType))
                {
                    _model.Add(attr.SurrogateType, true);
                }
                metaType.SetSurrogate(attr.SurrogateType);
                _surrogateCheckMap.Add(type, attr.SurrogateType);
            }
        }

        /// <summary>
        /// Looks up the registry key "{version}_{name}". Array names are matched by their element
        /// type and rebuilt as arrays. Example: "Point[]" with version 3 looks up "3_Point", and if
        /// found returns Point[] via an empty array's type. A name starting with "[]" is not
        /// treated as an array.
        /// </summary>
        public Type GetVersionType(string typeName, int version)
        {
            int index = typeName.IndexOf("[]");
            if(index > 0)
            {
                typeName = typeName.Replace("[]", "");
            }
            var versionedTypeName = $"{version}_{typeName}";
            Type type = null;
            _registerdTypes.TryGetValue(versionedTypeName, out type);

            if(index > 0 && type != null)
            {
                type = Array.CreateInstance(type, 0).GetType();
            }
            return type;
        }

        /// <summary>
        /// Returns the first interface marked [Contract], and records it so later Serialize calls
        /// send this type under the interface name.
        /// </summary>
        public Type TryGetContractType(Type objType)
        {
            foreach(Type contract in objType.GetTypeInfo().GetInterfaces().Where(t => t.GetTypeInfo().IsDefined(typeof(Contract), false)))
            {
                _constructToInterfaceMap[objType] = contract;
                return contract;
            }
            return null;
        }

        /// <summary>
        /// Returns null with an empty type name for null input. A custom serializer returns its
        /// bytes directly, but only after the type name has been chosen, so both paths report a
        /// name.
        /// </summary>
        public byte[] Serialize(object obj, out string typeName)
        {
            byte[] bytes;
            typeName = string.Empty;
            if (obj != null)
            {
                Type objType = obj.GetType();
                
                // check for and apply surrogates
                if(_surrogateCheckMap.TryGetValue(objType, out Type surrogateType))
                {
                    objType = surrogateType;
                }

                // a subclass of a custom-serialized type (e.g. IPAddress.Loopback's) goes as that type
                for (var baseType = objType.BaseType; baseType != null && !_customSerializers.ContainsKey(objType); baseType = baseType.BaseType)
                    if (_customSerializers.ContainsKey(baseType)) objType = baseType;

                // check for a subclass (interfaces always have one)
                Type interfaceType = null;
                if (_constructToInterfaceMap.TryGetValue(objType, out interfaceType))
                {
                    typeName = interfaceType.Name;
                }
                else
                {
                    // The short name is used only if the version registry maps it back to exactly
                    // this type; otherwise the full name keeps it resolvable by other means.
                    if (GetVersionType(objType.Name, Version) == objType)
                    {
                        typeName = objType.Name;
                    }
                    else
                    {
                        typeName = objType.FullName;
                    }
                }

                // check if we've got a custom serializer
                if (_customSerializers.TryGetValue(objType, out SerializeFunc account))
                {
                    return account(obj);
                }

                using (var stream = new MemoryStream())
                {
                    // The original object is passed in; protobuf-net applies any surrogate through
                    // the model configuration.
                    _model.Serialize(stream, obj);
                    bytes = stream.ToArray();
                }
            }
            else
            {
                return null;
            }
            return bytes;
        }

        public byte[] Serialize(object obj)
        {
            var typeName = string.Empty;
            return Serialize(obj, out typeName);
        }

        /// <summary>
        /// Resolution order is the version registry, then Type.GetType, then the custom-serializer
        /// map keyed by full name, which covers names such as IPAddress's that Type.GetType may not
        /// resolve. An unresolved name throws TypeDeserializationException.
        /// </summary>
        public object Deserialize(string typeName, byte[] bytes)
        {
            Type type = GetVersionType(typeName, Version);
            if (type == null)
            {
                type = Type.GetType(typeName);
                if (type == null)
                {
                    _typeNameMap.TryGetValue(typeName, out type);
                }
            }
            if (type != null)
            {
                return Deserialize(type, bytes);
            }
            else
            {
                throw new TypeDeserializationException(typeName);
            }
        }

        public object Deserialize(Type type, byte[] bytes)
        {
            // Null bytes are the encoding of a null value from Serialize, so this returns null
            // rather than failing.
            if (type == null || bytes == null)
                return null;

            if(_customDeserializers.TryGetValue(type, out DeserializeFunc account))
            {
                return account(type, bytes);
            }

            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return _model.Deserialize(stream, null, type);
            }
        }

        /// <summary>
        /// The static maps are filled once per process, before any instance can serialize.
        /// </summary>
        static Serializer()
        {
            _customSerializers = new Dictionary<Type, SerializeFunc>();
            _customDeserializers = new Dictionary<Type, DeserializeFunc>();
            _typeNameMap = new Dictionary<string, Type>();

            // IP Address custom serializer
            RegisterCustomSerializer<IPAddress>((obj) => (obj as IPAddress).GetAddressBytes(), (t, bytes) => new IPAddress(bytes));
            // Uri custom serializer
            RegisterCustomSerializer<Uri>((obj) => Encoding.UTF8.GetBytes((obj as Uri).ToString()), (t, bytes) => new Uri(Encoding.UTF8.GetString(bytes)));
        }

        public static void RegisterCustomSerializer<T>(SerializeFunc serialize, DeserializeFunc deserialize)
        {
            RegisterCustomSerializer(typeof(T), serialize, deserialize);
        }

        /// <summary>
        /// Dictionary.Add throws for a type registered twice, and because the maps are static that
        /// holds across all instances.
        /// </summary>
        public static void RegisterCustomSerializer(Type type, SerializeFunc serialize, DeserializeFunc deserialize)
        {
            _customSerializers.Add(type, serialize);
            _customDeserializers.Add(type, deserialize);
            _typeNameMap.Add(type.FullName, type);
        }

        private static byte[] ToStringParser(object obj)
        {
            return Encoding.UTF8.GetBytes(obj.ToString());
        }

        private static object ParseDeserializer(Type type, byte[] bytes)
        {
            string str = Encoding.UTF8.GetString(bytes);
            return type.GetTypeInfo().GetMethod("Parse").Invoke(null, new object[] { str });
        }

        private static Dictionary<Type, SerializeFunc> _customSerializers;
        private static Dictionary<Type, DeserializeFunc> _customDeserializers;

        private static Dictionary<string, Type> _typeNameMap;
    }
}
