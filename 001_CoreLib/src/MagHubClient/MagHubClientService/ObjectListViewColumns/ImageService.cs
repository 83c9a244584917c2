/*
 * Base for numeric columns that reads the first needed stat as a float, formats it with a decimal
 * count chosen to fit the column width, and sorts by the raw float. UpdateFunction recomputes the
 * decimal count only when Allocate has changed since its last call. It does so through
 * GetSigDigitsForWidth, which measures test strings with TextMeasurer and caches each width per
 * digit count.
 */
using System;
using Seldevel.Model;

namespace CoreLib
{
    public class ImageService : IconFactory
    {
        /// <summary>
        /// Lower bound on decimals: the width search stops at this count even if the text still
        /// does not fit.
        /// </summary>
        public int minimumDigits;
        public bool roundingChanged;
        private System.Collections.Generic.Dictionary<int, float> measuredWidths;
        float lastAllocate;
        public int maximumWidth = 2;
        public int digitsLeftOfDecimalPoint = 4;
        private int rounding = 2;

        public ImageService()
        {
            this.Align = FunctionList.firstContainer;
        }

        protected override void SetAllocate(float value)
        {
            // GetSigDigitsForWidth here still sees the old width, because allocate is written
            // afterwards; roundingChanged stays set until the next UpdateFunction call clears it.
            if (!roundingChanged && Allocate != value && rounding != GetSigDigitsForWidth())
            {
                roundingChanged = true;
            }
            allocate = value;
        }

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var compKey = x.Stats?.StatDefs[StatsNeeded[0]] ?? PageTable._statDef;

            var traitX = x?.Stats?.GetValue<float?>(compKey, null);
            var compKeyY = y.Stats?.StatDefs[StatsNeeded[0]] ?? PageTable._statDef;
            var traitY = y?.Stats?.GetValue<float?>(compKeyY, null);
            return Nullable.Compare(traitX, traitY);
        }

        private int GetSigDigitsForWidth()
        {
            int sigDigits = maximumWidth;

            // Without a TextMeasurer nothing is measured and the full maximumWidth is returned.
            while (sigDigits > minimumDigits && TextMeasurer != null)
            {
                if (measuredWidths == null) measuredWidths = new System.Collections.Generic.Dictionary<int, float>();

                float measuredWidth;
                if (!measuredWidths.TryGetValue(sigDigits, out measuredWidth))
                {
                    var testString = new string('9', digitsLeftOfDecimalPoint);

                    if (sigDigits > 0)
                    {
                        // With the defaults, 4 integer digits and 2 decimals give 9999.99; if that
                        // is wider than Allocate, 9999.9 is measured next.
                        testString = testString + "." + new string('9', sigDigits);
                    }

                    measuredWidth = TextMeasurer.JoinDisk(this, testString);
                    measuredWidths.Add(sigDigits, measuredWidth);
                }

                if (measuredWidth <= Allocate) break;
                sigDigits--;
            }

            return sigDigits;
        }

        public string UpdateFunction(float? value)
        {
            if (value != null && float.IsNaN(value.Value)) return string.Empty;

            if (lastAllocate != Allocate)
            {
                lastAllocate = Allocate;
                rounding = GetSigDigitsForWidth();
            }
            roundingChanged = false;
            // The n format adds group separators, so 1234.567 with rounding 2 prints as 1,234.57
            // under a culture that groups with commas.
            return value.Value.ToString("n" + rounding);
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            if (r != null && StatsNeeded?.Length > 0)
            {
                var key = r.Stats?.StatDefs[StatsNeeded[0]] ?? PageTable._statDef;
                var val = r.Stats?.GetValue<float?>(key, null);

                if (val != null) return UpdateFunction(val);
            }

            return "";
        }
    }
}
