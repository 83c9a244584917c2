using System;
using System.Globalization;
using Seldevel.Common;

namespace Seldevel.Settings
{
    /// <summary>
    /// Marks a property as a stored setting, with its default value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
        public SettingAttribute()
        {
            CanCopy = true;
        }

        public SettingAttribute(object defaultValue, bool isRequiredValue = false) : this()
        {
            DefaultValue = defaultValue;
            IsRequiredValue = isRequiredValue;
        }

        public SettingAttribute(Type type, string defaultValue) : this()
        {
            DefaultValue = type == typeof(TimeSpan)
                ? TimeSpan.Parse(defaultValue, CultureInfo.InvariantCulture)
                : Convert.ChangeType(defaultValue, type, CultureInfo.InvariantCulture);
        }

        public SettingAttribute(string defaultValue, ProductOS os, bool isRequiredValue = false) : this(defaultValue, isRequiredValue)
        {
            OS = os;
        }

        public object DefaultValue { get; private set; }

        public bool IsRequiredValue { get; private set; }

        public ProductOS OS { get; private set; }

        /// <summary> Whether SettingsBase.CopyFrom copies this setting. </summary>
        public bool CanCopy { get; set; }
    }
}
