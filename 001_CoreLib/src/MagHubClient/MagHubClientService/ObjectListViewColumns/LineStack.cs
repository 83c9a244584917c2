/*
 * Configures a hidden, stretchable Source column that shows the row's SentinelName and sorts by
 * that text through IconFactory's ordinal comparison, which calls this override.
 */
namespace CoreLib
{
    public class LineStack : IconFactory
    {
        public LineStack()
        {
            this.Name = this.Caption = this.MenuCaption = "Source";
            this.Hint = "What produced the stream";
            this.CanChangeVisible = true;
            this.SizeAbility = 1.5f;
            this.StatsNeeded = new string[]{
                "Agent"
            };
            this.Visible = false;
            this.Allocate = 75;
            // Replaces the default combination of grid flags with activeData alone.
            this.GridType = ComponentQueue.activeData;
        }

        public const string StatKey = "Agent";
        public const string LocalMachine = "Local Machine";

        public override string RemoveAspect(TextFileEditor r)
        {
            if (r != null)
            {
                if (!string.IsNullOrEmpty(r.SentinelName))
                {
                    return r.SentinelName;
                }

                // A row with a null or empty SentinelName shows You, so all such rows sort
                // together under that text.
                return "You";
            }

            return string.Empty;
        }
    }
}
