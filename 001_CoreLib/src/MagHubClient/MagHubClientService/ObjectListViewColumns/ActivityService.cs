/*
 * Defines a visible "Packet Loss" column whose text comes from RemoveAspect, which formats a row's
 * PacketLoss only once its packet count is above zero, and whose sorting comes from Compare.
 */
using System;

namespace CoreLib
{
    public class ActivityService : ImageService
    {
        public const string StatKey = "PacketLoss";

        public ActivityService()
        {
            this.Name = this.Caption = this.MenuCaption = "Packet Loss";
            this.Hint = "Percentage of packets lost";
            this.CanChangeVisible = true;
            this.SizeAbility = 0;
            this.maximumWidth = 3;
            this.StatsNeeded = new string[]
            {
                "SentCount", WindowType.StatKey
            };
            this.Visible = true;
            this.Allocate = 45;
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            if (r != null)
            {
                // A null Stats or a null count falls back to 0, so that row gets an empty string
                // instead of a formatted loss.
                var sent = r.Stats?.StatDefs.TotalPacketCount[r.Stats, 0] ?? 0;
                if (sent > 0)
                {
                    return this.UpdateFunction(r.PacketLoss);
                }
            }

            return string.Empty;
        }

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var traitX = x?.PacketLoss;
            var traitY = y?.PacketLoss;
            // Nullable.Compare puts null before any value, and a null row also yields null here.
            return Nullable.Compare(traitX, traitY);
        }
    }
}
