using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Remoting
{
    /// <summary>
    /// Knows the contract types of the loaded assemblies and builds, for one side (client or server),
    /// the serializer of each API version: every [Contract] type, each contract interface with the
    /// [ConstructClass] class that this side constructs it as, and the [HasSurrogateType] classes.
    /// </summary>
    public class ContractHelper
    {
        public static ContractHelper Instance { get; } = new ContractHelper(ConstructType.Unknown, new Assembly[0]);

        /// <summary>The helper of each side, set by <see cref="Init"/>.</summary>
        public ConcurrentDictionary<ConstructType, ContractHelper> Helpers { get; } = new ConcurrentDictionary<ConstructType, ContractHelper>();

        private readonly ConstructType _side;
        private readonly Type[] _types;
        private readonly ConcurrentDictionary<int, Serializer> _serializers = new ConcurrentDictionary<int, Serializer>();

        private ContractHelper(ConstructType side, Assembly[] assemblies)
        {
            _side = side;
            _assemblies = assemblies.Distinct().ToArray();
            _types = _assemblies.SelectMany(GetLoadableTypes).ToArray();
        }

        private readonly Assembly[] _assemblies;

        /// <summary>Registers the contracts of <paramref name="assemblies"/> for one side, beside those registered before.</summary>
        public static void Init(ConstructType type, Assembly[] assemblies)
        {
            Instance.Helpers.AddOrUpdate(type, t => new ContractHelper(t, assemblies),
                (t, old) => new ContractHelper(t, old._assemblies.Concat(assemblies).ToArray()));
        }

        public Serializer GetSerializer(int api)
        {
            return _serializers.GetOrAdd(api, CreateSerializer);
        }

        private Serializer CreateSerializer(int api)
        {
            var contracts = _types.Where(t => t.GetCustomAttribute<Contract>(false)?.Version <= api).ToArray();
            var constructs = _types.Where(t => t.IsClass && !t.IsAbstract
                && ((t.GetCustomAttribute<ConstructClass>(false)?.Type ?? ConstructType.Unknown) & _side) != 0).ToArray();

            // each construct class stands for the most derived contract interface it has (one: a type has one base on the wire)
            var subTypes = new Dictionary<Type, Type>();
            foreach (var construct in constructs)
            {
                var own = contracts.Where(t => t.IsInterface && t.IsAssignableFrom(construct)).ToArray();
                var contract = own.FirstOrDefault(t => !own.Any(o => o != t && t.IsAssignableFrom(o)));
                if (contract != null && !subTypes.ContainsKey(contract))
                    subTypes[contract] = construct;
            }

            // a contract interface that no class of this side constructs is never sent: leave it out
            contracts = contracts.Where(t => !t.IsInterface || subTypes.ContainsKey(t)).ToArray();

            var registered = new Dictionary<string, Type>();
            foreach (var type in contracts.Concat(constructs))
                registered[$"{api}_{type.Name}"] = type;

            var surrogates = _types.Where(t => t.GetCustomAttribute<HasSurrogateType>(false) != null).ToArray();

            return new Serializer(new VersionInfo { Version = api, Types = contracts }, subTypes, registered, surrogates);
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
