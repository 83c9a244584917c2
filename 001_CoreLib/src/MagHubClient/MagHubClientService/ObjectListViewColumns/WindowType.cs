/*
 * Configures the visible Packet Count column, which shows and sorts by each row's
 * TotalPacketCount; its StatKey also names a stat that ActivityService requests.
 */
using System;

namespace CoreLib
{
    public class WindowType : TemplateFactory
    {
        public const string StatKey = "Count";

        public WindowType()
        {
            this.Name = this.Caption = this.MenuCaption = "Packet Count";
            this.Hint = "Total number of received packets";
            this.CanChangeVisible = true;
            this.SizeAbility = 0;
            this.StatsNeeded = new string[]{
                StatKey
            };
            this.Visible = true;
            this.Allocate = 50;
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            var skip = r?.Host?.IsEmpty();

            // A null row, a null Host, or a Host whose IsEmpty returns true all give a blank cell,
            // because a null result of the chain defaults to true.
            return (skip ?? true) ? "" : r.TotalPacketCount.ToString();
        }

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var traitX = x?.TotalPacketCount;
            var traitY = y?.TotalPacketCount;
            return Nullable.Compare(traitX, traitY);
        }
    }
}
