/*
 * Configures the visible Min. Latency column over the Min stat, with number formatting,
 * width-based decimal rounding and float sorting all inherited from ImageService.
 */
namespace CoreLib
{
    public class ServerHelper : ImageService
    {
        public const string StatKey = "Minimum";

        public ServerHelper()
        {
            this.Name = "Min";
            this.Caption = "Min. Latency";
            this.MenuCaption = "Min. Latency";
            this.Hint = "Lowest Recorded Latency (Ping) in milliseconds";
            this.CanChangeVisible = true;
            this.SizeAbility = 0f;
            this.StatsNeeded = new string[]{
                "Min"
            };
            this.Visible = true;
            this.Allocate = 45;
        }
    }
}
