/*
 * Configures a visible Jitter column over the Jit stat, with the same name and caption as
 * ControlQueue but its own hint and visibility; formatting and sorting come from ImageService.
 */
namespace CoreLib
{
    public class MenuItemFactory : ImageService
    {
        public const string StatKey = "Average";

        public MenuItemFactory()
        {
            this.Name = this.MenuCaption = "Jit";
            this.Caption = "Jitter";
            this.Hint = "Average network jitter (ms)";
            this.CanChangeVisible = true;
            this.SizeAbility = 0f;
            this.StatsNeeded = new string[]{
                "Jit"
            };
            this.Visible = true;
            this.Allocate = 45;
        }
    }
}
