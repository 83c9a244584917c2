/*
 * Defines a hidden-by-default list column captioned Bad Packets that shows each row's
 * LostPacketCount and sorts rows by it, overriding both the text and the comparison it would
 * inherit from TemplateFactory.
 */
using System;

namespace CoreLib
{
    public class ActivatorOptions : TemplateFactory
    {
        public const string StatKey = "Err";

        public ActivatorOptions()
        {
            this.Name = this.Caption = this.MenuCaption = "Bad Packets";
            this.Hint = "Number of malformed packets";
            this.CanChangeVisible = true;
            this.SizeAbility = 0;
            this.StatsNeeded = new string[]{
                "BadPacketCount"
            };
            this.Visible = false;
            this.Allocate = 45;
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            if (r != null)
            {
                int count = r.LostPacketCount;

                // Zero and negative counts fall through to the blank result, so a row with no
                // losses shows an empty cell rather than 0.
                if (count > 0)
                {
                    return count.ToString();
                }
            }

            return "";
        }

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var traitX = x?.LostPacketCount;
            var traitY = y?.LostPacketCount;
            // A null row yields a null count, which Nullable.Compare orders before any number.
            return Nullable.Compare(traitX, traitY);
        }
    }
}
