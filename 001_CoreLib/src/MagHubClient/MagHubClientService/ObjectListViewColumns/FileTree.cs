/*
 * Configures the visible Avg. Latency column, which displays a row's LastLatency rather than a
 * looked-up stat, while sorting still uses the inherited float comparison of the Avg stat.
 */
namespace CoreLib
{
    public class FileTree : ImageService
    {
        public const string StatKey = "Current";

        public FileTree()
        {
            this.Name = "Avg";
            this.Caption = "Avg. Latency";
            this.MenuCaption = "Avg.Latency";
            this.Hint = "Latest Recorded Latency (Ping) in milliseconds.";
            this.CanChangeVisible = true;
            this.SizeAbility = 0;
            this.StatsNeeded = new string[]{
                "Avg"
            };
            this.Visible = true;
            this.Allocate = 45;
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            if(r == null) return "";

            // Tested before the sign check, so any value this check flags shows timeout even if it
            // is negative.
            if (MenuFactory.RemoveAspect(r.LastLatency)) {
                return "timeout";
            }

            if(r.LastLatency < 0) {
                return "";
            }

            return UpdateFunction(r.LastLatency);
        }
    }
}
