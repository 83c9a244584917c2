/*
 * Base for text columns that shows the stat named by the first StatsNeeded entry as a string and
 * sorts rows by that text.
 */
using Newtonsoft.Json;
using Seldevel.Model;

namespace CoreLib
{
    public class IconFactory : SolutionContext
    {
        public IconFactory()
        {
            this.Align = FunctionList.propStoreLength;
        }

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var strX = RemoveAspect(x);
            var strY = RemoveAspect(y);
            // Ordinal text order compares characters, so numeric strings sort as text: "10" comes
            // before "9".
            return string.CompareOrdinal(strX ?? string.Empty, strY ?? string.Empty);
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            if (r != null && StatsNeeded?.Length > 0) {
                return r.Stats[r.Stats.StatDefs[StatsNeeded[0]]]?.ToString() ?? string.Empty;
            }

            return "";
        }
    }
}
