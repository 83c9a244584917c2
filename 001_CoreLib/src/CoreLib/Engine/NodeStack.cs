using System;
using System.Collections.Generic;
using System.Linq;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// The statistics kept per host of a route (the columns of the trace grid), each at its position in
    /// <see cref="IRouteHostStat.StatValues"/>.
    /// </summary>
    public class NodeStack
    {
        private readonly List<IHostStatDef> defs = new List<IHostStatDef>();

        /// <param name="serverColumns">Also the columns only the server fills (configuration, sentinel, collector status).</param>
        public NodeStack(bool serverColumns)
        {
            LastLatency = Add(nameof(LastLatency), float.NaN);
            Average = Add(nameof(Average), float.NaN);
            Minimum = Add(nameof(Minimum), float.NaN);
            Maximum = Add(nameof(Maximum), float.NaN);
            Jitter = Add(nameof(Jitter), float.NaN);
            LostPacketCount = Add(nameof(LostPacketCount), 0);
            TotalPacketCount = Add(nameof(TotalPacketCount), 0);
            HostHopNumber = Add(nameof(HostHopNumber), 0);
            HasAlert = Add(nameof(HasAlert), false);
            if (serverColumns)
            {
                ConfigName = Add(nameof(ConfigName), (string)null);
                SentinelName = Add(nameof(SentinelName), (string)null);
                CollectorStatus = Add(nameof(CollectorStatus), Seldevel.Controller.CollectorStatus.Uninitialized);
            }
        }

        /// <summary> A client's copy of the server's statistics (<c>GetAllHostStatDefs</c>): each takes the server's id and position. </summary>
        public NodeStack(IHostStatDef[] serverDefs) : this(true)
        {
            foreach (var def in defs)
            {
                var serverDef = serverDefs.FirstOrDefault(d => d.Name == def.Name);
                if (serverDef == null) continue;
                def.StatDefID = serverDef.StatDefID; // positions are this side's own: RelativePosition does not travel
            }
        }

        public TreeNodeInvoker<float> LastLatency { get; }
        public TreeNodeInvoker<float> Average { get; }
        public TreeNodeInvoker<float> Minimum { get; }
        public TreeNodeInvoker<float> Maximum { get; }
        public TreeNodeInvoker<float> Jitter { get; }
        public TreeNodeInvoker<int> LostPacketCount { get; }
        public TreeNodeInvoker<int> TotalPacketCount { get; }
        public TreeNodeInvoker<int> HostHopNumber { get; }
        public TreeNodeInvoker<bool> HasAlert { get; }
        public TreeNodeInvoker<string> ConfigName { get; }
        public TreeNodeInvoker<string> SentinelName { get; }
        public TreeNodeInvoker<Seldevel.Controller.CollectorStatus> CollectorStatus { get; }

        /// <summary> Statistics computed by scripts from the others. </summary>
        public List<TreeNodeInvoker<object>> ScriptedDefs { get; } = new List<TreeNodeInvoker<object>>();

        /// <summary> Every statistic, in position order. </summary>
        public IEnumerable<IHostStatDef> Allocate()
        {
            return defs;
        }

        /// <summary> The ids of every statistic, as the server's stats queries take them. </summary>
        public int[] LoadSolution()
        {
            return defs.Select(d => d.StatDefID).ToArray();
        }

        /// <summary> A statistic by its name or by the three-letter name the grid's columns use (Min, Max, Jit). </summary>
        public IHostStatDef this[string name]
        {
            get { return defs.FirstOrDefault(d => d.Name == name || d.Name.Substring(0, 3) == name); }
        }

        private TreeNodeInvoker<T> Add<T>(string name, T defaultValue)
        {
            var def = new TreeNodeInvoker<T>(defs.Count + 1, name, defaultValue) { RelativePosition = defs.Count };
            defs.Add(def);
            return def;
        }
    }

    /// <summary>
    /// One statistic of type T; <c>def[stats, default]</c> reads or writes its value in a host's statistics.
    /// </summary>
    public class TreeNodeInvoker<T> : IHostStatDef
    {
        public TreeNodeInvoker(int statDefID, string name, T defaultValue)
        {
            StatDefID = statDefID;
            Name = name;
            DefaultValue = defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            TypeCode = type.IsEnum ? TypeCode.Int32 : Type.GetTypeCode(type);
        }

        public int StatDefID { get; set; }
        public string Name { get; set; }
        public TypeCode TypeCode { get; set; }
        public object DefaultValue { get; set; }
        public int RelativePosition { get; set; }

        /// <summary> For a scripted statistic: computes its value from the host's other statistics. </summary>
        public Func<IRouteHostStat, T> Allocate { get; set; }

        public T this[IRouteHostStat stats, T defaultValue]
        {
            get { return stats.GetValue(this, defaultValue); }
            set { stats.SetValue(this, value); }
        }
    }

    /// <summary>
    /// A statistic's description as sent to clients.
    /// </summary>
    [ConstructClass(ConstructType.All)]
    public class HashParity : IHostStatDef
    {
        public int StatDefID { get; set; }
        public string Name { get; set; }
        public TypeCode TypeCode { get; set; }
        public object DefaultValue { get; set; }
        public int RelativePosition { get; set; }

        public static IHostStatDef OpenStore(IHostStatDef def)
        {
            return new HashParity { StatDefID = def.StatDefID, Name = def.Name, TypeCode = def.TypeCode, DefaultValue = def.DefaultValue, RelativePosition = def.RelativePosition };
        }
    }
}
