/*
 * Describes a tree of UI metadata nodes that serialize to XML and JSON, each optionally bound to a
 * dotted setting path. Lookups walk the tree depth-first, self before children, matching by
 * setting path or by name; the string indexer tries setting first and throws when both fail.
 * Per-node attributes live in a map keyed by upper-cased name and fall back to JAttributes. They
 * are converted to the requested type on read, with successful conversions written back so later
 * reads skip parsing.
 */
using Jint.Native;
using Jint.Parser;
using Jint.Runtime;
using Jint.Runtime.Debugger;
using Jint.Runtime.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Xml.Serialization;
using Seldevel.Utils;

namespace MetaUI
{
    public class Trait
    {
        public Trait()
        {
        }

        /// <summary>
        /// Serialized as repeated "Trait" elements in XML and a "Trait" property in JSON; stays
        /// null until AddChild or deserialization fills it.
        /// </summary>
        [JsonProperty(PropertyName = "Trait")]
        [XmlElement("Trait")]
        public List<Trait> Children { get; set; }

        [XmlAttribute("Name")]
        [DefaultValue(null)]
        public string Name { get; set; }

        [XmlIgnore]
        public ExpandoObject Extras
        {
            get
            {
                return _extras;
            }

            set
            {
                _extras = value;
            }
        }

        [XmlAttribute("Type")]
        public string Type;

        [JsonProperty(PropertyName = "Setting")]
        [XmlAttribute("Setting")]
        public string SettingPath;

        [XmlAttribute("Label")]
        [DefaultValue(null)]
        public string Label;

        [XmlAttribute("Hint")]
        [DefaultValue(null)]
        public string Hint;

        [XmlAttribute("Validation")]
        public string Validation;

        [XmlAttribute("Attributes")]
        [DefaultValue(null)]
        public ExpandoObject Attributes;

        public string Content { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        private string _settingName;
        /// <summary>
        /// Cached after first read from the text after the last '.': "Display.Window.Width" gives
        /// "Width", a path without dots gives itself, and null or empty gives "". Later changes to
        /// SettingPath are not reflected.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string SettingName
        {
            get
            {
                if (_settingName == null)
                {
                    if (String.IsNullOrEmpty(SettingPath))
                    {
                        _settingName = String.Empty;
                    }
                    else
                    {
                        int idx = SettingPath.LastIndexOf('.');
                        if (idx >= 0)
                        {
                            _settingName = SettingPath.Substring(idx + 1);
                        }
                        else
                        {
                            _settingName = SettingPath;
                        }
                    }
                }
                return _settingName;
            }
        }

        private ExpandoObject _extras;

        /// <summary>
        /// Set by AddChild and excluded from serialization, so the serializers do not follow the
        /// child-to-parent reference.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public Trait Parent;

        [JsonIgnore]
        [XmlIgnore]
        public TraitTree Tree;

        /// <summary>
        /// A setting match anywhere in the subtree wins over a name match, even a shallower one.
        /// </summary>
        public Trait this[string setting]
        {
            get
            {
                var theTrait = GetBySetting(setting);
                if (theTrait == null)
                    theTrait = GetByName(setting);

                if (theTrait == null)
                    throw new MissingSettingException(CoreLib.RegistryInvoker.JoinDisk(CoreLib.MenuItemInfo.JoinDisk(626), setting));
                
                return theTrait;
            }
        }

        /// <summary>
        /// Matches the full path, the last segment, or any dot-aligned suffix: "Window.Width" finds
        /// "Display.Window.Width", but "dow.Width" does not. Nodes without a SettingPath are
        /// skipped while their children are still searched; the first match in child order is
        /// returned.
        /// </summary>
        public Trait GetBySetting(string path)
        {
            if (SettingPath != null)
            {
                if (String.Equals(SettingPath, path) ||
                    String.Equals(SettingName, path) ||
                    SettingPath.EndsWith("." + path))
                {
                    return this;
                }
            }

            if (Children != null)
            {
                foreach (var i in Children)
                {
                    var rv = i.GetBySetting(path);
                    if (rv != null)
                        return rv;
                }
            }

            return null;
        }

        /// <summary>
        /// Case-sensitive; a null name matches the first node whose Name is null.
        /// </summary>
        public Trait GetByName(string name)
        {
            if (String.Equals(Name, name))
            {
                return this;
            }

            if (Children != null)
            {
                foreach (var i in Children)
                {
                    var rv = i.GetByName(name);
                    if (rv != null)
                        return rv;
                }
            }

            return null;

        }

        [JsonIgnore]
        [XmlIgnore]
        public JObject JAttributes;

        [XmlIgnore]
        [JsonIgnore]
        public MetaSetting Setting;

        /// <summary>
        /// The same instance is not added twice, but Parent is always reassigned and the child is
        /// not removed from any previous parent's list.
        /// </summary>
        public void AddChild(Trait child)
        {
            if (Children == null)
                Children = new List<Trait>();

            if (!Children.Contains(child))
                Children.Add(child);

            child.Parent = this;
        }

        public virtual string GetDisplayName()
        {
            var displayName = "";
            if (!String.IsNullOrEmpty(Name)) displayName = String.Concat(displayName, CoreLib.MenuItemInfo.JoinDisk(699), Name, CoreLib.MenuItemInfo.JoinDisk(704));
            if (!String.IsNullOrEmpty(Label)) displayName = String.Concat(displayName, CoreLib.MenuItemInfo.JoinDisk(707), Label, CoreLib.MenuItemInfo.JoinDisk(714));
            return displayName;
        }

        public string DisplayName
        {
            get { return GetDisplayName(); }
        }

        [XmlIgnore]
        [JsonIgnore]
        private Dictionary<string, object> _attrMap = new Dictionary<string, object>();

        public virtual void SetAttribute(string name, object value)
        {
            _attrMap[name.ToUpper()] = value;
        }

        public virtual object GetAttribute(string name)
        {
            return GetAttribute<object>(name);
        }

        /// <summary>
        /// Checks the map first, then JAttributes with the upper-cased key, so JSON property names
        /// must be upper case to be found there.
        /// </summary>
        public T GetAttribute<T>(string name)
        {
            name = name.ToUpper();
            // TryGetValue overwrites this value, with null when the key is missing.
            object val = CoreLib.ProcessInfo._value;
            if (!_attrMap.TryGetValue(name, out val))
            {
                if (JAttributes != null)
                {
                    val = JAttributes.Value<T>(name);
                }
            }
            // A missing attribute therefore reads as 0 for int, false for bool.
            if (val == null)
                return default(T);

            // Do conversion on the data, for types like TimeSpan, float and int
            if (!typeof(T).IsAssignableFrom(val.GetType()))
            {
                Type expectedType = typeof(T);

                if (CoreLib.DomainQueue.JoinDisk(val) != null)
                {
                    if (expectedType == typeof(float))
                    {
                        if (float.TryParse(val.ToString(), out float fVal))
                        {
                            val = fVal;
                            SetAttribute(name, fVal);
                        }
                    }
                    else if (expectedType == typeof(int))
                    {
                        if (int.TryParse(val.ToString(), out int iVal))
                        {
                            val = iVal;
                            SetAttribute(name, iVal);
                        }
                    }
                    else if (expectedType == typeof(bool))
                    {
                        if (bool.TryParse(val.ToString(), out bool bVal))
                        {
                            val = bVal;
                            SetAttribute(name, bVal);
                        }
                    }
                    else if (expectedType == typeof(DateTime))
                    {
                        if (DateTime.TryParse(val.ToString(), out DateTime dtVal))
                        {
                            val = dtVal;
                            SetAttribute(name, dtVal);
                        }
                    }
                    else if (expectedType == typeof(TimeSpan))
                    {
                        if (TimeSpan.TryParse(val.ToString(), out TimeSpan tsVal))
                        {
                            val = tsVal;
                            SetAttribute(name, tsVal);
                        }
                    }
                }
            }

            // An unparsable value or an unlisted target type reaches this cast unchanged, so
            // reading "abc" as int throws InvalidCastException.
            return (T)val;
        }
    }
}
