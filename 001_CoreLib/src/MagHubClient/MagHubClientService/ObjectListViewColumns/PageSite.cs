/*
 * Configures a visible, stretchable Configuration File column that shows each row's ConfigName
 * directly and sorts by it as ordinal text via IconFactory.
 */
namespace CoreLib
{
    public class PageSite : IconFactory
    {
        public const string StatKey = "ConfigName";

        public PageSite()
        {
            this.Name = "Host";
            this.Caption = "Configuration File";
            this.MenuCaption = "Configuration File";
            this.Hint = "The ini file in ";
            this.CanChangeVisible = true;
            this.SizeAbility = 1.5f;
            this.StatsNeeded = new string[]{
                "Host"
            };
            this.Visible = true;
            this.Allocate = 120;
            this.GridType = ComponentQueue.activeData;
        }

        public override string RemoveAspect(TextFileEditor r)
        {
            // A null ConfigName is passed through unchanged; IconFactory.Compare treats it as an
            // empty string.
            return r == null ? string.Empty : r.ConfigName;
        }
    }
}
