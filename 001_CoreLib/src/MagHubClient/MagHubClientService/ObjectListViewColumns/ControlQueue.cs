/*
 * Configures a hidden Jitter column over the Jit stat, relying entirely on ImageService for
 * width-aware number formatting and float-based sorting.
 */
namespace CoreLib
{
    public class ControlQueue : ImageService
    {
        public const string StatKey = "Jitter";

        public ControlQueue()
        {
            this.Name = this.MenuCaption = "Jit";
            this.Caption = "Jitter";
            this.Hint = "Average jitter in milliseconds for ICMP connections.";
            this.CanChangeVisible = true;
            this.SizeAbility = 0;
            this.StatsNeeded = new string[]{
                "Jit"
            };
            this.Visible = false;
            this.Allocate = 45;
        }
    }
}
