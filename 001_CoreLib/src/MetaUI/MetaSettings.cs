using Newtonsoft.Json;

namespace MetaUI
{
    /// <summary>
    /// A MetaUI description of a settings object: a tree of MetaSetting whose root is named after the object's type.
    /// Travels as JSON (Serialize/Deserialize; registered as the remoting serializer of this type).
    /// </summary>
    public class MetaSettings
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public MetaSettings()
        {
            Root = new MetaSetting();
        }

        public MetaSettings(object settings)
        {
            Load(settings);
        }

        public MetaSetting Root { get; set; }

        public MetaSetting this[string path]
        {
            get { return Root[path]; }
        }

        public MetaSetting GetSetting(string path)
        {
            return Root.GetSetting(path);
        }

        /// <summary> Describes an object: its members as shown by MetaSetting (per its MetaSettingOption), with their values. </summary>
        public void Load(object settings)
        {
            Root = MetaSetting.FromValue(settings.GetType().Name, settings.GetType(), settings);
        }

        /// <summary>
        /// Writes the values into an object: a root named after a property of the object goes to that property,
        /// any other root gives its children to the properties of the same names.
        /// </summary>
        public void Save(object settings)
        {
            var prop = Root.Name == null ? null : settings.GetType().GetProperty(Root.Name);
            if (prop != null && prop.GetIndexParameters().Length == 0)
                Root.SaveInto(settings, prop);
            else
                Root.Save(settings);
        }

        /// <summary> Links every setting to its parent (after deserializing). </summary>
        public void Init()
        {
            Root.Init(null);
        }

        public string Serialize(bool indented)
        {
            return JsonConvert.SerializeObject(Root, indented ? Formatting.Indented : Formatting.None, JsonSettings);
        }

        public static MetaSettings Deserialize(string json)
        {
            var metaSettings = new MetaSettings { Root = JsonConvert.DeserializeObject<MetaSetting>(json, JsonSettings) };
            metaSettings.Init();
            return metaSettings;
        }
    }
}
