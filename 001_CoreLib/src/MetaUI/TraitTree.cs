using System.Linq;
using Newtonsoft.Json;

namespace MetaUI
{
    /// <summary> The layout of a settings editor: a tree of traits, bound to the MetaSettings it shows. </summary>
    public class TraitTree
    {
        private MetaSettings _settings;

        public Trait Root { get; set; }

        /// <summary> The settings shown; setting them links every trait to its tree and to the setting at its path. </summary>
        [JsonIgnore]
        public MetaSettings Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                Bind(Root, null);
            }
        }

        /// <summary> Adds the traits under the root of tree to at (or to Root); replace first drops the traits of the same names there. </summary>
        public void MergeTraits(TraitTree tree, Trait at, bool replace)
        {
            var target = at ?? Root;
            if (target == null || tree.Root == null || tree.Root.Children == null)
                return;
            foreach (var trait in tree.Root.Children.ToList())
            {
                if (replace && target.Children != null)
                    target.Children.RemoveAll(t => t.Name != null && t.Name == trait.Name);
                target.AddChild(trait);
                Bind(trait, target);
            }
        }

        private void Bind(Trait trait, Trait parent)
        {
            if (trait == null)
                return;
            trait.Tree = this;
            trait.Parent = parent;
            if (_settings != null && !string.IsNullOrEmpty(trait.SettingPath))
                trait.Setting = _settings.GetSetting(trait.SettingPath);
            if (trait.Children != null)
            {
                foreach (var child in trait.Children)
                    Bind(child, trait);
            }
        }
    }
}
