namespace Seldevel.Settings
{
    /// <summary> The layout of the options editor: a TraitTree as JSON. </summary>
    public class LayoutInfo
    {
        public string Traits { get; set; }
    }
}
