/*
 * Base for integer columns that keeps IconFactory's text rendering but sorts rows by the first
 * needed stat, read as a nullable int.
 */
using System;
using Newtonsoft.Json;
using Seldevel.Model;

namespace CoreLib
{
    public class TemplateFactory : IconFactory
    {
        public TemplateFactory()
        {
            this.Align = FunctionList.firstContainer;
        }

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var compKey = x.Stats?.StatDefs[StatsNeeded[0]] ?? PageTable._statDef;

            var traitX = x?.Stats?.GetValue<int?>(compKey, null);
            var compKeyY = y.Stats?.StatDefs[StatsNeeded[0]] ?? PageTable._statDef;
            var traitY = y?.Stats?.GetValue<int?>(compKeyY, null);
            // A row whose stat value is null compares as null, which orders before any count.
            return Nullable.Compare(traitX, traitY);
        }
    }
}
