using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seldevel.Settings
{
    /// <summary>
    /// Base of the settings classes: the [Setting] properties get their defaults on construction and are what
    /// Serialize, DeserializeInto and CopyFrom read and write (as a JSON object, property name = key).
    /// </summary>
    public abstract class SettingsBase
    {
        protected SettingsBase()
        {
            foreach (var prop in SettingProperties(GetType()))
            {
                var defaultValue = prop.GetCustomAttribute<SettingAttribute>(true).DefaultValue;
                if (defaultValue != null)
                {
                    prop.SetValue(this, ConvertValue(defaultValue, prop.PropertyType));
                }
            }
        }

        internal static IEnumerable<PropertyInfo> SettingProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(SettingAttribute), true));
        }

        /// <summary> Called before the settings are written, to bring the [Setting] properties up to date. </summary>
        public virtual void OnSerializing()
        {
        }

        public string Serialize()
        {
            return SerializeAsJObject().ToString(Formatting.Indented);
        }

        public JObject SerializeAsJObject()
        {
            OnSerializing();
            var json = new JObject();
            foreach (var prop in SettingProperties(GetType()))
            {
                json[prop.Name] = ToJToken(prop.GetValue(this));
            }
            return json;
        }

        public static void DeserializeInto(string json, object target)
        {
            DeserializeInto(JObject.Parse(json), target);
        }

        internal static void DeserializeInto(JObject json, object target)
        {
            foreach (var prop in SettingProperties(target.GetType()))
            {
                JToken token;
                if (json.TryGetValue(prop.Name, out token))
                {
                    prop.SetValue(target, FromJToken(token, prop.PropertyType, prop.GetValue(target)));
                }
            }
        }

        protected static object Deserialize(JObject json, Type type)
        {
            var target = Activator.CreateInstance(type);
            DeserializeInto(json, target);
            return target;
        }

        /// <summary> Copies the [Setting] properties that allow it (CanCopy) from another settings object. </summary>
        public virtual void CopyFrom(SettingsBase copyFrom)
        {
            foreach (var prop in SettingProperties(GetType()))
            {
                if (!prop.GetCustomAttribute<SettingAttribute>(true).CanCopy || !prop.DeclaringType.IsInstanceOfType(copyFrom))
                    continue;
                var value = prop.GetValue(copyFrom);
                prop.SetValue(this, value == null ? null : FromJToken(ToJToken(value), prop.PropertyType, null));
            }
        }

        internal static JToken ToJToken(object value)
        {
            if (value == null)
                return JValue.CreateNull();
            var token = value as JToken;
            if (token != null)
                return token.DeepClone();
            var settings = value as SettingsBase;
            if (settings != null)
                return settings.SerializeAsJObject();
            var list = value as System.Collections.IList;
            if (list != null && !(value is Array))
                return new JArray(list.Cast<object>().Select(ToJToken));
            return JToken.FromObject(value);
        }

        internal static object FromJToken(JToken token, Type type, object current)
        {
            if (token.Type == JTokenType.Null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;

            var targetType = (current != null && (type.IsInterface || type.IsAbstract)) ? current.GetType() : type;
            if (typeof(SettingsBase).IsAssignableFrom(targetType) && token is JObject)
            {
                var target = current ?? Activator.CreateInstance(targetType);
                DeserializeInto((JObject)token, target);
                return target;
            }
            var elementType = ListElementType(targetType);
            if (elementType != null && typeof(SettingsBase).IsAssignableFrom(elementType) && token is JArray)
            {
                var list = (System.Collections.IList)Activator.CreateInstance(targetType);
                foreach (var item in token)
                    list.Add(FromJToken(item, elementType, null));
                return list;
            }
            return token.ToObject(targetType);
        }

        internal static Type ListElementType(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return type.GetGenericArguments()[0];
            return null;
        }

        /// <summary> Converts a default or an edited value to the type of the setting. </summary>
        internal static object ConvertValue(object value, Type type)
        {
            if (value == null)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            var str = value as string;
            if (type.IsEnum)
                return str != null ? Enum.Parse(type, str) : Enum.ToObject(type, value);
            if (type == typeof(TimeSpan))
                return str != null ? TimeSpan.Parse(str, CultureInfo.InvariantCulture) : TimeSpan.FromMilliseconds(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            if (type == typeof(Guid))
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(DateTime) && str != null)
                return DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (typeof(IConvertible).IsAssignableFrom(type))
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (str != null)
                return JToken.Parse(str).ToObject(type);
            return JToken.FromObject(value).ToObject(type);
        }
    }
}
