using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.Settings;

namespace MetaUI
{
    /// <summary>
    /// One setting in a MetaUI description: a value (MetaType a value type, ValueStr its invariant text), a group
    /// (MetaType None, one child per member) or a list (MetaType List, one group child per element).
    /// </summary>
    public class MetaSetting
    {
        public string Name { get; set; }

        public MetaSettingType MetaType { get; set; }

        public string ValueStr { get; set; }

        public List<MetaSetting> Children { get; set; }

        [JsonIgnore]
        public MetaSetting Parent { get; set; }

        /// <summary> The setting at the path (see GetSetting); a MissingSettingException if there is none. </summary>
        public MetaSetting this[string path]
        {
            get
            {
                var setting = GetSetting(path);
                if (setting == null)
                    throw new MissingSettingException("No setting '" + path + "' in '" + Name + "'");
                return setting;
            }
        }

        /// <summary>
        /// The setting at a path of names joined by '.': the first name is looked for in this setting and below it,
        /// the nearest first; the others name children. Null if there is none.
        /// </summary>
        public MetaSetting GetSetting(string path)
        {
            var names = path.Split('.');
            MetaSetting found = null;
            var level = new List<MetaSetting> { this };
            while (found == null && level.Count > 0)
            {
                found = level.FirstOrDefault(s => s.Name == names[0]);
                level = level.Where(s => s.Children != null).SelectMany(s => s.Children).ToList();
            }
            for (int i = 1; found != null && i < names.Length; i++)
            {
                found = found.Children?.FirstOrDefault(s => s.Name == names[i]);
            }
            return found;
        }

        public T GetValue<T>()
        {
            var value = SettingsBase.ConvertValue(ValueStr, typeof(T));
            return value == null ? default(T) : (T)value;
        }

        public void SetValue(object value)
        {
            ValueStr = ToText(value);
        }

        public void AddChild(MetaSetting child)
        {
            if (Children == null)
                Children = new List<MetaSetting>();
            Children.Add(child);
            child.Parent = this;
        }

        /// <summary>
        /// Puts a setting with its children in place of the child of the same name; unless reset, the values
        /// of that child carry over to the settings of the same name and type.
        /// </summary>
        public void AddWithChildren(MetaSetting setting, bool reset)
        {
            var existing = Children?.FirstOrDefault(c => c.Name == setting.Name);
            if (existing != null)
            {
                if (!reset)
                    setting.TakeValues(existing);
                Children.Remove(existing);
            }
            AddChild(setting);
        }

        /// <summary> Copies this setting and its children into target, which is returned; linkParent gives it this setting's parent. </summary>
        public MetaSetting Copy(MetaSetting target, bool linkParent)
        {
            target.Name = Name;
            target.MetaType = MetaType;
            target.ValueStr = ValueStr;
            target.Children = null;
            if (Children != null)
            {
                foreach (var child in Children)
                    target.AddChild(child.Copy(new MetaSetting(), false));
            }
            if (linkParent)
                target.Parent = Parent;
            return target;
        }

        /// <summary> Writes the children of this setting into the properties of the same name of target. </summary>
        public void Save(object target)
        {
            if (target == null || Children == null)
                return;
            foreach (var child in Children)
            {
                var prop = target.GetType().GetProperty(child.Name, BindingFlags.Public | BindingFlags.Instance);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                    child.SaveInto(target, prop);
            }
        }

        internal void SaveInto(object target, PropertyInfo prop)
        {
            if (MetaType == MetaSettingType.List)
            {
                var elementType = SettingsBase.ListElementType(prop.PropertyType);
                if (elementType == null || !prop.CanWrite)
                    return;
                var list = (IList)Activator.CreateInstance(prop.PropertyType);
                if (Children != null)
                {
                    foreach (var child in Children)
                    {
                        var item = Activator.CreateInstance(elementType);
                        child.Save(item);
                        list.Add(item);
                    }
                }
                prop.SetValue(target, list);
            }
            else if (MetaType == MetaSettingType.None)
            {
                var value = prop.GetValue(target);
                if (value == null && prop.CanWrite && !prop.PropertyType.IsAbstract && !prop.PropertyType.IsInterface)
                {
                    value = Activator.CreateInstance(prop.PropertyType);
                    prop.SetValue(target, value);
                }
                Save(value);
                if (value != null && prop.CanWrite && prop.PropertyType.IsValueType)
                    prop.SetValue(target, value);
            }
            else if (prop.CanWrite)
            {
                prop.SetValue(target, SettingsBase.ConvertValue(ValueStr, prop.PropertyType));
            }
        }

        /// <summary> The description of a member value: a value, a group of its members or a list of its elements. </summary>
        internal static MetaSetting FromValue(string name, Type type, object value)
        {
            var setting = new MetaSetting { Name = name, MetaType = TypeOf(type) };
            if (setting.MetaType == MetaSettingType.List)
            {
                if (value != null)
                {
                    var elementType = SettingsBase.ListElementType(type);
                    foreach (var item in (IList)value)
                        setting.AddChild(FromValue(elementType.Name, item.GetType(), item));
                }
            }
            else if (setting.MetaType == MetaSettingType.None)
            {
                if (value != null)
                {
                    foreach (var prop in Members(value.GetType()))
                        setting.AddChild(FromValue(prop.Name, prop.PropertyType, prop.GetValue(value)));
                }
            }
            else
            {
                setting.SetValue(value);
            }
            return setting;
        }

        /// <summary> The properties a type shows: per its MetaSettingOption, the [Setting] ones or all public ones, less the [MetaSettingIgnore] ones. </summary>
        internal static IEnumerable<PropertyInfo> Members(Type type)
        {
            var option = type.GetCustomAttribute<MetaSettingOptionAttribute>(true);
            var optOut = option != null && option.Inclusion == MemberInclusion.OptOut;
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                    && !p.IsDefined(typeof(MetaSettingIgnoreAttribute), true)
                    && (optOut ? p.CanWrite : p.IsDefined(typeof(SettingAttribute), true)));
        }

        internal static MetaSettingType TypeOf(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type.IsEnum || type == typeof(Guid) || type == typeof(char))
                return MetaSettingType.String;
            if (type == typeof(bool)) return MetaSettingType.Bool;
            if (type == typeof(short) || type == typeof(byte) || type == typeof(sbyte)) return MetaSettingType.Int16;
            if (type == typeof(int)) return MetaSettingType.Int32;
            if (type == typeof(long)) return MetaSettingType.Int64;
            if (type == typeof(ushort)) return MetaSettingType.UInt16;
            if (type == typeof(uint)) return MetaSettingType.UInt32;
            if (type == typeof(ulong)) return MetaSettingType.UInt64;
            if (type == typeof(float)) return MetaSettingType.Float;
            if (type == typeof(double)) return MetaSettingType.Double;
            if (type == typeof(decimal)) return MetaSettingType.Decimal;
            if (type == typeof(DateTime)) return MetaSettingType.DateTime;
            if (type == typeof(TimeSpan)) return MetaSettingType.Timespan;
            var elementType = SettingsBase.ListElementType(type);
            if (elementType != null && elementType.IsClass && elementType != typeof(string))
                return MetaSettingType.List;
            if (type.IsArray || typeof(JToken).IsAssignableFrom(type) || type == typeof(ExpandoObject)
                || typeof(IEnumerable).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type))
                return MetaSettingType.String;
            return MetaSettingType.None;
        }

        private static string ToText(object value)
        {
            if (value == null)
                return null;
            var str = value as string;
            if (str != null)
                return str;
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is Enum || value is bool || value is char || value is Guid)
                return value.ToString();
            var formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return JsonConvert.SerializeObject(value);
        }

        private void TakeValues(MetaSetting from)
        {
            if (Children == null)
            {
                if (from.MetaType == MetaType)
                    ValueStr = from.ValueStr;
                return;
            }
            var index = 0;
            foreach (var child in Children)
            {
                var match = MetaType == MetaSettingType.List
                    ? from.Children?.Where(c => c.Name == child.Name).ElementAtOrDefault(index++)
                    : from.Children?.FirstOrDefault(c => c.Name == child.Name);
                if (match != null)
                    child.TakeValues(match);
            }
        }

        internal void Init(MetaSetting parent)
        {
            Parent = parent;
            if (Children != null)
            {
                foreach (var child in Children)
                    child.Init(this);
            }
        }
    }
}
