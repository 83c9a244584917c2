using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Seldevel.Utils
{
    /// <summary>
    /// Base of enumeration classes: each value is a public static readonly field of the derived class, with a
    /// number (stored) and a display name.
    /// </summary>
    public abstract class Enumeration
    {
        protected Enumeration(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }

        public string DisplayName { get; }

        public override string ToString()
        {
            return DisplayName;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Enumeration;
            return other != null && other.GetType() == GetType() && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>The values T declares, in declaration order.</summary>
        public static IEnumerable<T> GetAll<T>() where T : Enumeration
        {
            return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Select(field => field.GetValue(null))
                .OfType<T>();
        }

        /// <summary>The value of T with this number, or T's first value when there is none.</summary>
        public static T FromValueOrFirst<T>(int value) where T : Enumeration
        {
            return GetAll<T>().FirstOrDefault(item => item.Value == value) ?? GetAll<T>().First();
        }
    }
}
