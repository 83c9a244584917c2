/*
 * Keeps several settings groups in one JSON file as a two-level object: each group's GroupName
 * maps to that group's dictionary of changed values. Construction creates an empty file if none
 * exists. Load reads the text, parses it and passes each group's section to DeserializeInto, which
 * updates the caller's group objects in place. Save serializes every group and writes the whole
 * file. Every file access runs inside lockFile, which waits on a PathLoader named after the file
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CoreLib;
using Seldevel.Common;
using Utils;
using Newtonsoft.Json;

namespace Seldevel.Common
{
	public class SettingsFile
	{
		public const int FILE_LOCK_WAIT_TIME = 10000;
		/// <summary>
		/// The full name appends the Base64 of the UTF-8 path, so each distinct path gets its own
		/// lock name.
		/// </summary>
		public const string SETTING_FILE_SEMAPHORE_NAME = "FILE_CONCURRENCY_CHECK_";
		public static string DefaultFileName { get; private set; }

		public string DirectoryPath { get; private set; }
		public string FileName { get; private set; }
		public string FilePath
		{
			get
			{
				return Path.Combine(DirectoryPath, FileName);
			}
		}
		public event Action<TemplateStream[]> ParsingExceptionsOccured;
		public IEnumerable<SerializableSettings> SettingsGroups { get; private set; }
		/// <summary>
		/// Load and Save use this array; SettingsGroups is a second copy holding the same group
		/// objects.
		/// </summary>
		SerializableSettings[] _settingsGroups;
		private string SemaphoreName
		{
			get
			{
				return SETTING_FILE_SEMAPHORE_NAME + Convert.ToBase64String(Encoding.UTF8.GetBytes(FilePath));
			}
		}

		static SettingsFile()
		{
			DefaultFileName = "Settings.json";
		}

		public SettingsFile(string directoryPath, string fileName, params SerializableSettings[] settingsGroups)
		{
			Init(settingsGroups, fileName, directoryPath);
		}

		/// <summary>
		/// The lock is released in finally, so an exception in protectedCode still frees it; a
		/// failed wait throws EditorConverter without running protectedCode.
		/// </summary>
		private void lockFile(Action protectedCode)
		{
			PathLoader lockObject;
			if(!PathLoader.RemoveAspect(SemaphoreName, out lockObject))
			{
				lockObject = new PathLoader(1, 1, SemaphoreName);
			}

			if(!lockObject.JoinDisk(FILE_LOCK_WAIT_TIME))
			{
				throw new EditorConverter("Settings file lock expired for file '" + FilePath + "'. Other process is still trying to access the file or has locked it.");
			}

			try
			{
				protectedCode();
			}
			finally
			{
				lockObject.Allocate();
			}
		}

		private void Init(IList<SerializableSettings> settingsGroups, string fileName, string directoryPath)
		{
			_settingsGroups = settingsGroups.ToArray();
			SettingsGroups = settingsGroups.ToArray();
			FileName = fileName;
			DirectoryPath = directoryPath;

			if(!File.Exists(FilePath))
			{
				lockFile(() =>
				{
					// Checked again under the lock because File.CreateText truncates an existing
					// file, which would wipe one created by another holder in between; the
					// directory must already exist.
					if(!File.Exists(FilePath))
					{
						File.CreateText(FilePath).Dispose();
					}
				});
			}
		}

		public void Load()
		{
			string serializedSettings = "";
			lockFile(() =>
			{
				serializedSettings = File.ReadAllText(FilePath);
			});

			List<TemplateStream> errors = new List<TemplateStream>();

			Dictionary<string, Dictionary<string, string>> settings;
			try
			{
				// A null result, as from an empty file, becomes an empty dictionary, so every
				// group keeps its current values.
				settings = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(serializedSettings) ?? new Dictionary<string, Dictionary<string, string>>();
			}
			catch(JsonException jsonException)
			{
				// On malformed JSON no group is changed; the file is only overwritten on the next
				// Save.
				settings = new Dictionary<string, Dictionary<string, string>>();
				errors.Add(new TemplateStream(jsonException, "Incorrectly formatted settings file." + "\n" + "Contents of the file will be overwritten. All settings will revert to defaults.", "N/A", "N/A"));
			}

			for(int i = 0; i < _settingsGroups.Length; i++)
			{
				var group = _settingsGroups[i];
				Dictionary<string, string> packet;
				// Groups missing from the file keep their current values.
				if(settings.TryGetValue(group.GroupName, out packet))
				{
					TemplateStream[] parsingExceptions;
					SerializableSettings.DeserializeInto(group, packet, out parsingExceptions);
					errors.AddRange(parsingExceptions);
				}
			}

			// Errors are reported only when something subscribes; otherwise they are dropped
			// silently.
			if(errors.Count > 0 && ParsingExceptionsOccured != null)
			{
				ParsingExceptionsOccured(errors.ToArray());
			}
		}

		public void Save()
		{
			var packet = new Dictionary<string, Dictionary<string, string>>();
			foreach(var set in _settingsGroups)
			{
				// Groups with no changed settings still appear as empty objects; two groups
				// sharing a GroupName make Add throw before anything is written.
				packet.Add(set.GroupName, set.Serialize());
			}
			var settingsString = JsonConvert.SerializeObject(packet, Formatting.Indented);
			// Serialization happens before taking the lock, so the lock is held only for the
			// write.
			lockFile(() =>
			{
				File.WriteAllText(FilePath, settingsString);
			});
		}
	}
}
