using Remoting;

namespace Seldevel.Settings
{
    /// <summary> A MetaUI description sent to clients: the layout (TraitTree JSON), the settings (MetaSettings JSON) and a template. </summary>
    [ConstructClass(ConstructType.Serialized)]
    public class MetaStuff : IMetaStuff
    {
        public string Traits { get; set; }

        public string Settings { get; set; }

        public string Template { get; set; }
    }
}
