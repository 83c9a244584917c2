/*
 * Defines one host statistic by ID, name and TypeCode; DefaultValue and RelativePosition are
 * settable but carry no contract order.
 */
using Remoting;
using System;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IHostStatDef
    {
        [Member(order: 1)]
        int StatDefID { get; set; }

        [Member(order: 2)]
        string Name { get; set; }

        [Member(order: 3)]
        TypeCode TypeCode { get; set; }

        object DefaultValue { get; set; }

        int RelativePosition { get; set; }
    }
}
