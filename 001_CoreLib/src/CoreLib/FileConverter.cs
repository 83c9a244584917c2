/*
 * Holds metadata about a saved file as one JSON object: version, platform, operating system,
 * build, target address and names, time zone, offset and save time. JoinDisk reads a single string
 * through ActivitySet.Allocate and deserializes it into a new instance. RemoveAspect serializes
 * this instance and passes the text to ActivitySet.OrderStub.
 */
using System;
using System.IO;

using Newtonsoft.Json;

namespace CoreLib
{
	public class FileConverter
	{
		public const decimal propStoreLength = 1.00m;

		decimal version;
		/// <summary>
		/// The stored JSON uses the JsonProperty names as its keys, not the C# names, so renaming
		/// those attributes changes which keys are read and written.
		/// </summary>
		[JsonProperty("version")]
		public decimal Version { get => version; set => version = value; }

		Directory platform;
		[JsonProperty("platform")]
		public Directory Platform { get => platform; set => platform = value; }

		string os;
		[JsonProperty("os")]
		public string OS { get => os; set => os = value; }

		string build;
		[JsonProperty("build")]
		public string Build { get => build; set => build = value; }

		string originalTarget;
		[JsonProperty("original_target")]
		public string OriginalTarget { get => originalTarget; set => originalTarget = value; }

		string targetIp;
		[JsonProperty("target_ip")]
		public string TargetIP { get => targetIp; set => targetIp = value; }

		string targetName;
		[JsonProperty("target_name")]
		public string TargetName { get => targetName; set => targetName = value; }

		string timeZone;
		[JsonProperty("time_zone")]
		public string TimeZone { get => timeZone; set => timeZone = value; }


		int timeOffset;
		[JsonProperty("time_offset")]
		public int TimeOffset { get => timeOffset; set => timeOffset = value; }


		double timeOfSave;
		[JsonProperty("time_of_save")]
		public double TimeOfSave { get => timeOfSave; set => timeOfSave = value; }

		public static FileConverter JoinDisk(BinaryReader reader)
		{
			// Keys missing from the JSON leave their fields at default values.
			return JsonConvert.DeserializeObject<FileConverter>(ActivitySet.Allocate(reader));
		}

		public void RemoveAspect(BinaryWriter writer)
		{
			// Every public property is written under its JsonProperty name, and null strings are
			// written as JSON null under default settings.
			string json = JsonConvert.SerializeObject(this);
			ActivitySet.OrderStub(writer, json);
		}
	}
}
