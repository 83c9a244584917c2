/*
 * Holds one host's statistics as an object array whose slots are addressed by each stat
 * definition's RelativePosition, sized and filled with defaults from a NodeStack. Typed getters
 * convert stored values on the way out, while the indexer and setters write slots directly.
 * StatValues round-trips the whole array through MessagePack with the contractless resolver.
 * StatDefs must be set before Allocate, ClearStats, ToString or OrderStub run. The parameterless
 * constructor leaves the array empty, so slot lookups fail until values are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using MessagePack.Resolvers;
using Remoting;
using System.Text;
using Seldevel.Model;

namespace CoreLib {
    [ConstructClass(ConstructType.All)]
    public class ConditionInfo : IRouteHostStat {
        private int _hostID;
        private NodeStack _statDefinition;
        private TextFileDictionary _hostStatusMode;
        private DateTime _rangeStart;
        private DateTime _rangeEnd;
        /// <summary>
        /// Slot values indexed by RelativePosition; a null slot makes the getters return their
        /// default argument.
        /// </summary>
        private object[] _statValues;

        public ConditionInfo() {
            _statValues = new object[0];
            RangeStart = DateTime.MinValue;
            RangeEnd = DateTime.MinValue;
        }

        public ConditionInfo(int hostID, TextFileDictionary status, NodeStack statDef)
            : this() {
            HostID = hostID;
            HostStatusMode = status;
            StatDefs = statDef;
            // Throws if statDef is null, since Allocate needs definitions to size the array.
            Allocate();
        }

        public int HostID {
            get { return _hostID; }
            set { _hostID = value; }
        }

        public NodeStack StatDefs {
            get { return _statDefinition; }
            set { _statDefinition = value; }
        }

        public TextFileDictionary HostStatusMode {
            get { return _hostStatusMode; }
            set { _hostStatusMode = value; }
        }

        public DateTime RangeStart {
            get { return _rangeStart; }
            set { _rangeStart = value; }
        }

        public DateTime RangeEnd {
            get { return _rangeEnd; }
            set { _rangeEnd = value; }
        }

        public byte[] StatValues {
            get { return Get(); }
            set { Set(value); }
        }

        void Set(byte[] statValues) {
            if (StatDefs != null)
                Allocate();
            // The decoded array replaces the slots wholesale, so its length follows the bytes
            // rather than StatDefs; null or empty input leaves no slots.
            if (statValues == null || statValues.Length == 0) {
                _statValues = new object[0];
            } else {
                _statValues = MessagePackSerializer.Deserialize<object[]>(statValues, ContractlessStandardResolver.Instance);
            }
        }

        byte[] Get() {
            // An empty array encodes as zero bytes, which Set reads back as an empty array.
            if (_statValues.Length == 0) return new byte[0];
            return MessagePackSerializer.NonGeneric.Serialize(typeof(object[]), _statValues, ContractlessStandardResolver.Instance);
        }

        //
        // Get a statistic value
        //
        public T GetValue<T>(TreeNodeInvoker<T> columnType, T defaultValue = default(T)) {
            if (columnType == null) return defaultValue;
            // Throws IndexOutOfRangeException when the slots are empty or the position lies past
            // them.
            object value = _statValues[columnType.RelativePosition];
            if (value == null) return defaultValue;
            if (value is T) {
                return (T) value;
            } else if (typeof(T).IsEnum) {
                return (T) Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(T)));
            } else {
                return (T) Convert.ChangeType(value, typeof(T));
            }
        }

        //
        // Get a statistic value
        //
        public T GetValue<T>(IHostStatDef columnType, T defaultValue = default(T)) {
            if (columnType == null) return defaultValue;
            object value = _statValues[columnType.RelativePosition];
            if (value == null) return defaultValue;
            if (value is T) {
                return (T) value;
            }
            // For a Nullable type the value is converted to the inner type, e.g. a stored long 5
            // requested as int? becomes int 5 and is returned as int?.
            Type t = Nullable.GetUnderlyingType(typeof(T));
            if (t != null) {
                if (value.GetType() == t) {
                    return (T) value;
                }
                return (T) Convert.ChangeType(value, t);
            }
            // Other failed conversions are rethrown as ArgumentException naming the stat, with the
            // original exception kept as inner.
            try {
                return (T) Convert.ChangeType(value, typeof(T));
            } catch (Exception e) {
                throw new ArgumentException(
                    string.Format("Unable to convert stat {0} of type '{1}' to return type: '{2}'.", columnType.Name,
                        typeof(T), value.GetType()), e);
            }
        }

        //
        // Set the value of a given column to the provided value
        //
        public void SetValue<T>(TreeNodeInvoker<T> columnType, T value) {
            // A null column is ignored; the value is stored as T without conversion.
            if (columnType != null)
                _statValues[columnType.RelativePosition] = value;
        }

        //
        // Set the value of a given column to the provided value
        //
        public void SetValue(IHostStatDef columnType, object value) {
            // There is no null check here, so a null column throws.
            _statValues[columnType.RelativePosition] = value;
        }

        //
        // Set the value of a given column to the provided value
        //
        public object this[IHostStatDef ColumnType] {
            get {
                // A null column reads as null, and a write to it is dropped.
                if (ColumnType == null)
                    return null;
                return _statValues[ColumnType.RelativePosition];
            }
            set {
                if (ColumnType != null)
                    _statValues[ColumnType.RelativePosition] = value;
            }
        }

        void Allocate() {
            if (StatDefs == null)
                throw new Exception("Stats not defined");
            IEnumerable<IHostStatDef> stats = StatDefs.Allocate();

            // The array length is the definition count, so each RelativePosition is expected to
            // lie between zero and that count minus one.
            _statValues = new object[stats.Count()];
            foreach (var stat in stats) {
                this[stat] = stat.DefaultValue;
            }
        }

        public string OrderStub() {
            StringBuilder untilTimeout = new StringBuilder();
            untilTimeout.Append("Jitter Min Max");
            untilTimeout.AppendFormat("{0,4:n0} {1,4:n0} {2,4:n0}",
                this[StatDefs.Jitter],
                this[StatDefs.Average],
                this[StatDefs.Minimum],
                this[StatDefs.Maximum],
                this[StatDefs.LastLatency]);
            return untilTimeout.ToString();
        }

        public override string ToString() {
            string pollingInterval = "Here's The Path: ID={0}, Last={1:n0}ms Avg={2:n0}ms Min={3:n0}ms Max={4:n0}ms Jitter={5}";
            return string.Format(pollingInterval, HostID, this[StatDefs.LastLatency], this[StatDefs.Average],
                this[StatDefs.Minimum], this[StatDefs.Maximum], this[StatDefs.Jitter]);
        }

        public void ClearStats() {
            // Rebuilds the array, so every slot returns to its definition's default.
            Allocate();
        }

        public object Clone() {
            // A shallow copy: the clone shares the same slot array, so writes through either
            // object show in both.
            return this.MemberwiseClone();
        }
    }
}
