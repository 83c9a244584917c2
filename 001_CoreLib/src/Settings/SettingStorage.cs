using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MetaUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;
using Seldevel.Settings.Server;

namespace Seldevel.Settings
{
    /// <summary>
    /// Keeps the settings as JSON files in a folder: ServerSettings.json (the service's settings and trace
    /// configurations), ClientSettings.json and MagHubClientSettings.json. A folder without ServerSettings.json
    /// starts from the default server settings: the resource DefaultServerSettings.json, read through the given
    /// ReadResourceFileDelegate or else from this assembly.
    /// </summary>
    public partial class SettingStorage
    {
        public const string ServerSettingsFileName = "ServerSettings.json";
        public const string ClientSettingsFileName = "ClientSettings.json";
        public const string MagHubClientSettingsFileName = "MagHubClientSettings.json";
        public const string DefaultServerSettingsResource = "DefaultServerSettings.json";

        private readonly string _folder;
        private readonly ReadResourceFileDelegate _readResourceFile;
        private readonly object _lock = new object();
        private ServerSettings _serverSettings;
        private ClientSettings _clientSettings;

        /// <summary> Set when the beta has ended: clients then disable the docking pane. </summary>
        public bool betaEnded;

        public SettingStorage(string folder, ReadResourceFileDelegate readResourceFile = null)
        {
            _folder = folder;
            _readResourceFile = readResourceFile;
            System.IO.Directory.CreateDirectory(folder);
        }

        /// <summary> Gives the licence mode last in effect. </summary>
        public Func<LicenseStatusMode> GetLastEffectiveMode { get; set; }

        public ServerSettings GetServerSettings()
        {
            lock (_lock)
            {
                if (_serverSettings == null)
                {
                    _serverSettings = new ServerSettings();
                    var path = Path.Combine(_folder, ServerSettingsFileName);
                    if (System.IO.File.Exists(path))
                    {
                        SettingsBase.DeserializeInto(System.IO.File.ReadAllText(path), _serverSettings);
                    }
                    else
                    {
                        SettingsBase.DeserializeInto(ReadDefaultServerSettings(), _serverSettings);
                        Write(ServerSettingsFileName, _serverSettings);
                    }
                }
                return _serverSettings;
            }
        }

        public void SaveServerSettings(ServerSettings serverSettings)
        {
            lock (_lock)
            {
                _serverSettings = serverSettings;
                Write(ServerSettingsFileName, serverSettings);
            }
        }

        /// <summary> The configuration with the given ID; null or empty gives the default (first) one; an unknown ID gives null. </summary>
        public ServerConfiguration GetServerConfiguration(string id)
        {
            var configurations = GetServerSettings().Configurations;
            if (string.IsNullOrEmpty(id))
                return configurations.FirstOrDefault();
            return configurations.FirstOrDefault(c => c.ID == id);
        }

        public IBaseConfiguration[] GetServerConfigurations()
        {
            return GetServerSettings().Configurations.ToArray<IBaseConfiguration>();
        }

        /// <summary>
        /// The MetaUI description of the server settings ("ServerSettings") or of one of their groups (e.g. "EmailSettings");
        /// null for an unknown name.
        /// </summary>
        public IMetaStuff GetServerMetaStuff(string name)
        {
            var metaSettings = new MetaSettings(GetServerSettings());
            var setting = name == metaSettings.Root.Name ? metaSettings.Root : metaSettings.GetSetting(name);
            if (setting == null)
                return null;
            metaSettings.Root = setting;
            return new MetaStuff { Settings = metaSettings.Serialize(false), Traits = LayoutOf(setting) };
        }

        public CloudServerSettings GetCloudSettings()
        {
            return GetServerSettings().CloudServerSettings;
        }

        public void UseMagHubConfigUrl(string urlConfig)
        {
            lock (_lock)
            {
                GetCloudSettings().ConfigUrl = urlConfig;
                SaveServerSettings(GetServerSettings());
            }
        }

        /// <summary> Ends the controller (Magneto client) part. </summary>
        public void ClearControllerSettings()
        {
            lock (_lock)
            {
                GetCloudSettings().IsMagnetoClient = false;
                SaveServerSettings(GetServerSettings());
            }
        }

        /// <summary> Ends the agent (Sentinel client) part. </summary>
        public void ClearAgentSettings()
        {
            lock (_lock)
            {
                GetCloudSettings().IsSentinelClient = false;
                SaveServerSettings(GetServerSettings());
            }
        }

        public ClientSettings GetClientSettings()
        {
            lock (_lock)
            {
                return _clientSettings ?? (_clientSettings = Read<ClientSettings>(ClientSettingsFileName));
            }
        }

        public void SaveClientSettings(ClientSettings clientSettings)
        {
            lock (_lock)
            {
                _clientSettings = clientSettings;
                Write(ClientSettingsFileName, clientSettings);
            }
        }

        /// <summary> The layout of the client settings in the options editor. </summary>
        public LayoutInfo GetClientLayout(LicenseStatusMode licenseStatus)
        {
            return new LayoutInfo { Traits = LayoutOf(new MetaSettings(GetClientSettings()).Root) };
        }

        private T Read<T>(string fileName) where T : SettingsBase, new()
        {
            var settings = new T();
            var path = Path.Combine(_folder, fileName);
            if (System.IO.File.Exists(path))
                SettingsBase.DeserializeInto(System.IO.File.ReadAllText(path), settings);
            return settings;
        }

        private void Write(string fileName, SettingsBase settings)
        {
            var path = Path.Combine(_folder, fileName);
            var tempPath = path + ".tmp";
            System.IO.File.WriteAllText(tempPath, settings.Serialize());
            System.IO.File.Move(tempPath, path, true);
        }

        private string ReadDefaultServerSettings()
        {
            var text = _readResourceFile != null ? _readResourceFile(DefaultServerSettingsResource, false) : null;
            if (text != null)
                return text;
            using (var stream = typeof(SettingStorage).Assembly.GetManifestResourceStream(DefaultServerSettingsResource))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary> A plain layout of a settings tree (TraitTree JSON): one trait per setting, nested as the settings are. </summary>
        private static string LayoutOf(MetaSetting setting)
        {
            return new JObject(new JProperty("Root", TraitOf(setting, setting.Name))).ToString(Formatting.None);
        }

        private static JObject TraitOf(MetaSetting setting, string path)
        {
            var trait = new JObject(new JProperty("Name", setting.Name), new JProperty("Setting", path), new JProperty("Type", setting.MetaType.ToString()));
            if (setting.MetaType == MetaSettingType.None && setting.Children != null)
                trait["Trait"] = new JArray(setting.Children.Select(c => TraitOf(c, path + "." + c.Name)));
            return trait;
        }
    }
}
