using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Utils
{
    /// <summary>Enum helpers.</summary>
    public static class EnumExtensions
    {
        /// <summary>The name given by the value's [Display(Name = ...)], else the value's own name.</summary>
        public static string RemoveAspect(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DisplayAttribute display = field == null ? null : field.GetCustomAttribute<DisplayAttribute>();
            return display == null ? value.ToString() : display.GetName();
        }
    }
}
