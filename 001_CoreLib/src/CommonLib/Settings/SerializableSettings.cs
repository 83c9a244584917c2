/*
 * Base class for settings groups: properties marked with SerializableSetting are converted to and
 * from invariant-culture strings through two lookup tables. Types not in the tables fall back to
 * ToString and a constructor taking one string. The constructor applies each attribute's default
 * string with the same parser used on load. Serialize and DeserializeInto both build a fresh
 * instance of the concrete type as the reference for default values, so every subclass needs a
 * public parameterless constructor. SettingsFile uses Serialize and DeserializeInto to move each
 * group to and from its JSON section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CoreLib;
using Utils;

namespace Seldevel.Common
{
	public abstract class SerializableSettings
	{
		/// <summary>
		/// DateTimes are written as UTC at millisecond precision, so sub-millisecond ticks are lost
		/// on a round trip.
		/// </summary>
		const string dateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

		public static T GetDefault<T>()
		{
			return (T)Activator.CreateInstance(typeof(T));
		}

		public SerializableSettings(string settingsGroupName)
		{
			GroupName = settingsGroupName;
			// This runs before a derived constructor's body, so a value assigned there replaces
			// the attribute default; a default string that fails to parse throws out of the
			// constructor.
			foreach(var prop in GetType().GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting))))
			{
				var defaultValue = prop.GetCustomAttribute<SerializableSetting>().DefaultValue;
				if(defaultValue != null)
				{
					var obj = settingStringToObject(defaultValue, prop.PropertyType);
					prop.SetValue(this, obj);
				}
			}
		}

		/// <summary>
		/// Looked up by the value's runtime type; bool and string are absent and fall back to
		/// ToString, which for bool gives "True"/"False", text that bool.Parse accepts.
		/// </summary>
		static Dictionary<Type, Func<object, string>> settingSerializers = new Dictionary<Type, Func<object, string>>
		{
			{ typeof(int), (i) => {
				return ((int)i).ToString(CultureInfo.InvariantCulture);
			}},
			{ typeof(long), (i) => {
				return ((long)i).ToString(CultureInfo.InvariantCulture);
			}},
			{ typeof(float), (i) => {
				return ((float)i).ToString(CultureInfo.InvariantCulture);
			}},
			{ typeof(double), (i) => {
				return ((double)i).ToString(CultureInfo.InvariantCulture);
			}},
			{ typeof(byte), (i) => {
				return ((byte)i).ToString(CultureInfo.InvariantCulture);
			}},
			{ typeof(TimeSpan), (i) => {
				return ((TimeSpan)i).ToString("c", CultureInfo.InvariantCulture);
			}},
			{ typeof(DateTime), (i) => {
				// Local and Unspecified kinds are converted to UTC first, so the stored text
				// always represents UTC.
				return((DateTime)i).ToUniversalTime().ToString(dateTimeFormat, CultureInfo.InvariantCulture);
			}},
			{ typeof(List<string>), (i) => {
				// Elements containing '*' split into extra elements on reload, and an empty list
				// writes "" and reads back as one empty string.
				return String.Join("*", (List<string>)i);
			}}
		};

		/// <summary>
		/// Looked up by the property's declared type; each parser throws on malformed text, which
		/// DeserializeInto catches.
		/// </summary>
		static Dictionary<Type, Func<string, object>> settingDeserializers = new Dictionary<Type, Func<string, object>>
		{
			{ typeof(string), (i) => {
				return i;
			}},
			{ typeof(int), (i) => {
				return int.Parse(i, CultureInfo.InvariantCulture);
			}},
			{ typeof(long), (i) => {
				return long.Parse(i, CultureInfo.InvariantCulture);
			}},
			{ typeof(float), (i) => {
				return float.Parse(i, CultureInfo.InvariantCulture);
			}},
			{ typeof(double), (i) => {
				return double.Parse(i, CultureInfo.InvariantCulture);
			}},
			{ typeof(byte), (i) => {
				return byte.Parse(i, CultureInfo.InvariantCulture);
			}},
			{ typeof(bool), (i) => {
				return bool.Parse(i);
			}},
			{ typeof(TimeSpan), (i) => {
				return TimeSpan.ParseExact(i, "c", CultureInfo.InvariantCulture);
			}},
			{ typeof(DateTime), (i) => {
				// The text must match dateTimeFormat exactly, including three fraction digits, or
				// ParseExact throws FormatException.
				return global::Utils.PluginListConfigToken.JoinDisk(DateTime.ParseExact(i, dateTimeFormat, CultureInfo.InvariantCulture),
					DateTimeKind.Utc);
			}},
			{ typeof(List<string>), (i) => {
				return new List<string>(i.Split('*'));
			}}
		};
		/// <summary>
		/// Null becomes "", so a null property compares equal to a default that serializes to "".
		/// </summary>
		static string settingObjectToString(object obj)
		{
			if(obj == null)
				return "";

			var type = obj.GetType();

			if(settingSerializers.ContainsKey(type))
				return settingSerializers[type](obj);

			return obj.ToString();
		}

		static object settingStringToObject(string settingString, Type type)
		{
			// Enums are checked first because no table entry covers them; Enum.Parse accepts a
			// member name or a numeric string.
			if(type.GetTypeInfo().IsEnum)
				return Enum.Parse(type, settingString);

			if(settingDeserializers.ContainsKey(type))
				return settingDeserializers[type](settingString);

			// Needs a public constructor taking one string, otherwise this throws.
			return Activator.CreateInstance(type, settingString);
		}

		public string GroupName { get; private set; }

		public T Clone<T>()
		{
			var type = GetType();
			// The target type must be the runtime type or one of its bases, and must itself have a
			// parameterless constructor.
			if(!typeof(T).IsAssignableFrom(type))
				throw new Exception("Cannot clone serializable settings. Types are not assignable.");

			var newInstance = Activator.CreateInstance<T>();
			foreach(var prop in type.GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting))))
			{
				// Values are copied as-is, so reference-type settings such as List<string> are
				// shared by the original and the clone.
				prop.SetValue(newInstance, prop.GetValue(this));
			}
			return newInstance;
		}

		/// <summary>
		/// Only settings whose text differs from a fresh instance's text are kept: with a default
		/// of 5, a value of 5 is omitted and 7 is stored as "7".
		/// </summary>
		public Dictionary<string, string> Serialize()
		{
			var type = GetType();
			var coreInstance = Activator.CreateInstance(type);

			var props = type.GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting)));

			var settings = new Dictionary<string, string>();

			foreach(var prop in props)
			{
				var name = prop.Name;

				var objValue = settingObjectToString(prop.GetValue(this));
				var defaultValue = settingObjectToString(prop.GetValue(coreInstance));

				// Comparison is on serialized strings, so two different values with the same text
				// count as unchanged.
				if(objValue != defaultValue)
					settings.Add(name, objValue);
			}

			return settings;
		}

		public static SerializableSettings DeserializeInto(object instance, Dictionary<string, string> dict, out TemplateStream[] parsingExceptions)
		{
			var type = instance.GetType();

			var props = type.GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting)));

			List<TemplateStream> errorsList = new List<TemplateStream>();

			var coreInstance = Activator.CreateInstance(type);

			foreach(var prop in props)
			{
				// Keys absent from the dictionary leave the property at its current value, not the
				// default.
				if(!dict.ContainsKey(prop.Name))
					continue;

				try
				{
					var obj = settingStringToObject(dict[prop.Name], prop.PropertyType);
					prop.SetValue(instance, obj);
				}
				catch(Exception)
				{
					// Any parse failure resets the property to the fresh instance's value by
					// passing it through string form and back; for example "abc" for an int
					// property restores its default.
					var obj = settingStringToObject(settingObjectToString(prop.GetValue(coreInstance)), prop.PropertyType);
					prop.SetValue(instance, obj);
				}
			}
			parsingExceptions = errorsList.ToArray();
			return (SerializableSettings)instance;
		}

		public static T Deserialize<T>(Dictionary<string, string> dict, out TemplateStream[] parsingExceptions)
		{
			// Creates T with its parameterless constructor, then fills it; T must derive from
			// SerializableSettings or the cast throws.
			return (T)(object)DeserializeInto(Activator.CreateInstance<T>(), dict, out parsingExceptions);
		}
	}
}
