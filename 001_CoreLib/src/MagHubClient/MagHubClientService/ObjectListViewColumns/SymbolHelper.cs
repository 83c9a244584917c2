/*
 * Configures a hidden Max. Latency column over the Max stat, inheriting width-aware decimal
 * formatting and float-based sorting from ImageService.
 */
namespace CoreLib
{
    public class SymbolHelper : ImageService
    {
        public const string StatKey = "Maximum";

        public SymbolHelper()
        {
            this.Name = "Max";
            this.Caption = "Max. Latency";
            this.MenuCaption = "Max. Latency";
            this.Hint = "Highest Recorded Latency (Ping) in milliseconds";
            this.CanChangeVisible = true;
            this.SizeAbility = 0;
            this.StatsNeeded = new string[]{
                "Max"
            };
            this.Visible = false;
            this.Allocate = 45;
        }
    }
}
