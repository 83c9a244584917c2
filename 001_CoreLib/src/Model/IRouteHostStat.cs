/*
 * Describes one host's statistics over a RangeStart-to-RangeEnd window, with raw StatValues bytes,
 * a HostStatusMode and a StatDefs NodeStack. Values are read and written through the indexer keyed
 * by IHostStatDef, or through generic GetValue and SetValue overloads keyed by TreeNodeInvoker<T>
 * or IHostStatDef. The defaultValue argument of GetValue is default(T) when omitted.
 */
using CoreLib;
using Remoting;
using System;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IRouteHostStat
    {
        [Member(order: 1)]
        int HostID { get; set; }

        [Member(order: 2)]
        TextFileDictionary HostStatusMode { get; set; }

        [Member(order: 3)]
        DateTime RangeStart { get; set; }
        
        [Member(order: 4)]
        DateTime RangeEnd { get; set; }

        [Member(order: 5)]
        byte[] StatValues { get; set; }

        object this[IHostStatDef ColumnType] { get; set; }

        T GetValue<T>(TreeNodeInvoker<T> columnType, T defaultValue = default);
        T GetValue<T>(IHostStatDef columnType, T defaultValue = default);
        void SetValue<T>(TreeNodeInvoker<T> columnType, T value);
        void SetValue(IHostStatDef columnType, object value);
        NodeStack StatDefs { get; set; }
        void ClearStats();
    }
}
