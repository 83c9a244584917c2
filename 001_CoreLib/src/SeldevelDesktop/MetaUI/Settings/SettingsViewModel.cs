/*
 * Holds the editor state for client settings and server connection configurations, and keeps the
 * two in step. Load reads the layout and client settings from storage and the server's settings
 * and traits from the ping server. It then merges the server traits into the layout, reconciles
 * client configurations with server ones by ID, and builds a combined settings tree. The move,
 * remove, create and clone operations edit the client and server configuration lists together by
 * shared ID. The ping-type methods work on CurrentConfigMeta. Save splits the combined tree back
 * into client settings for storage and server settings for the ping server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaUI;
using Newtonsoft.Json;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Settings;

namespace Seldevel.ViewModel
{
    /// <summary>
    /// Call Load before any other member, since most methods read Settings or the client settings
    /// that Load fills.
    /// </summary>
    public class SettingsViewModel
    {
        MetaSetting _currentConfigMeta;
        /// <summary>
        /// The configuration subtree that GetPingType, SetInitialPingType and SetPingType read and
        /// change; those that index it need it set first.
        /// </summary>
        public MetaSetting CurrentConfigMeta
        {
            get
            {
                return _currentConfigMeta;
            }
            set
            {
                _currentConfigMeta = value;
            }
        }

        /// <summary>
        /// Set by SetPingType to the template of the packet type it last applied.
        /// </summary>
        public string PingTypeTemplate;
        public event Action<string> PingTypeChanged;

        MetaSettings _metaSettings;
        ClientSettings _clientSettings;

        SettingStorage _storage;
        IPingServer _pingServer;
        Func<ILicense> _currentLicenseGetter;

        /// <summary>
        /// Client configurations that matched no allowed server configuration in
        /// PrepareClientConfigurations. They are left out of the editable tree but appended again
        /// in Save, so storage keeps them.
        /// </summary>
        List<ClientConfiguration> _hiddenClientConfigs = new List<ClientConfiguration>();

        public SettingsViewModel(Func<ILicense> currentLicenseGetter, IPingServer pingServer, SettingStorage storage)
        {
            _storage = storage;
            _pingServer = pingServer;
            _currentLicenseGetter = currentLicenseGetter;
        }

        /// <summary>
        /// The setter pushes the new tree into TraitTree when one exists, so the layout always
        /// renders against the current combined settings.
        /// </summary>
        public MetaSettings Settings
        {
            get
            {
                return _metaSettings;
            }
            set
            {
                _metaSettings = value;
                if(TraitTree != null)
                {
                    TraitTree.Settings = this.Settings;
                }
            }
        }

        public TraitTree TraitTree;

        /// <summary>
        /// Merges only the top-level traits of incomingTree into TraitTree; nothing happens if
        /// either tree lacks a root or child list. A trait counts as the same when Name,
        /// SettingPath, Type and DisplayName all match. It is removed and the incoming one is
        /// appended at the end, so a replaced trait changes position. An incoming trait with no
        /// match is simply appended.
        /// </summary>
        public void MergeLayouts(TraitTree incomingTree)
        {
            if(incomingTree != null && incomingTree.Root != null && incomingTree.Root.Children != null)
            {
                if(TraitTree != null && TraitTree.Root != null && TraitTree.Root.Children != null)
                {
                    foreach(var incomingTrait in incomingTree.Root.Children)
                    {
                        Trait match = null;
                        foreach(var trait in TraitTree.Root.Children)
                        {
                            if(trait.Name == incomingTrait.Name 
                                && trait.SettingPath == incomingTrait.SettingPath
                                && trait.Type == incomingTrait.Type)
                            {
                                if(trait.DisplayName == incomingTrait.DisplayName)
                                {
                                    match = trait;
                                    break;
                                }
                            }
                        }

                        if(match != null)
                        {
                            TraitTree.Root.Children.Remove(match);
                        }

                        TraitTree.Root.AddChild(incomingTrait);
                    }
                }
            }
        }


        /// <summary>
        /// Rebuilds the client configuration list against the server's list. With a pro license, or
        /// fewer than two server configurations, all server configurations are allowed; otherwise
        /// only the first. For example, client [A, B, C] and server [B, D] under pro gives [B, D],
        /// with A and C hidden. Without pro it gives [B], with A and C hidden. Needs the client
        /// settings already loaded.
        /// </summary>
        public void PrepareClientConfigurations(MetaSettings serverSettings)
        {
            MetaSetting serverConfigs = serverSettings.GetSetting(SettingPaths.ConnectionConfigurations);

            List<MetaSetting> addableConfigs = new List<MetaSetting>();
            
            if(_currentLicenseGetter().IsProMode() || serverConfigs.Children.Count < 2)
            {
                addableConfigs.AddRange(serverConfigs.Children);
            }
            else
            {
                //Only one configuration is allowed in free or indie mode
                addableConfigs.Add(serverConfigs.Children[0]);
            }
            
            List<ClientConfiguration> removables = new List<ClientConfiguration>();
            removables.AddRange(_clientSettings.Configurations);
            // Kept client configurations are re-added below in client order, and only once each,
            // because every server configuration they match is taken off addableConfigs.
            _clientSettings.Configurations.Clear();
            //Remove everything (in case there's 2 configs with the same ID we don't want that to happen)


            foreach (var clientConfig in removables)
            {
                bool activationStatusUpdated = false;
                foreach(var serverConfig in addableConfigs)
                {
                    var serverConfigID = serverConfig.GetSetting(SettingPaths.ConfigID);

                    if (serverConfigID != null && serverConfigID.GetValue<string>() == clientConfig.ID)
                    {
                        _clientSettings.Configurations.Add(clientConfig);
                        // Changing addableConfigs while iterating it is allowed only because the
                        // break ends that enumeration straight away.
                        addableConfigs.Remove(serverConfig);
                        activationStatusUpdated = true;
                        break;
                    }
                }
                if (!activationStatusUpdated)
                {
                    _hiddenClientConfigs.Add(clientConfig);
                }
            }

            //Add remaining (new) configurations
            foreach(var config in addableConfigs)
            {
                MetaSetting serverConfigID = config.GetSetting(SettingPaths.ConfigID);
                
                SharedConfiguration newServerConfigDisplaySettings = new SharedConfiguration();
                
                config.GetSetting(SettingPaths.DisplaySettings).Save(newServerConfigDisplaySettings);
                
                ClientConfiguration clientConfiguration = new ClientConfiguration(newServerConfigDisplaySettings);
                clientConfiguration.ID = serverConfigID.GetValue<string>();
                clientConfiguration.Name = config.GetSetting(SettingPaths.ClientConfigName).GetValue<string>();

                // An empty or blank server name falls back to the same default name
                // CreateNewConfig uses.
                if (string.IsNullOrWhiteSpace(clientConfiguration.Name))
                {
                    clientConfiguration.Name = "lab ip";
                }

                clientConfiguration.DisplaySettings = new DisplaySettings(clientConfiguration);

                _clientSettings.Configurations.Add(clientConfiguration);
            }
        }
        
        /// <summary>
        /// The combined tree has the client settings root first and the server root second when
        /// server settings exist. Assigning Settings also updates TraitTree.
        /// </summary>
        public void MergeSettings(MetaSettings serverSettings)
        {
            MetaSettings clientSettings = new MetaSettings();
            clientSettings.Load(_clientSettings);

            MetaSettings finalSettings = new MetaSettings();

            finalSettings.Root.AddChild(clientSettings.Root);

            if (serverSettings != null)
            {
                finalSettings.Root.AddChild(serverSettings.Root);
            }

            this.Settings = finalSettings;
        }

        /// <summary>
        /// IndexOf returns -1 for a setting not in the list, which yields false here.
        /// </summary>
        public bool CanMoveConfigUp(MetaSetting clientSettings)
        {
            int clientConfigIndex = this.Settings[SettingPaths.ClientConfigs].Children.IndexOf(clientSettings);

            return clientConfigIndex > 0;
        }

        public bool CanMoveConfigDown(MetaSetting clientSettings)
        {
            int clientConfigIndex = this.Settings[SettingPaths.ClientConfigs].Children.IndexOf(clientSettings);

            return clientConfigIndex < this.Settings[SettingPaths.ClientConfigs].Children.Count - 1;
        }

        /// <summary>
        /// Allows removal only while more than one client configuration remains, so the list is
        /// never emptied through the UI.
        /// </summary>
        public bool CanRemoveConfig(MetaSetting ClientSetting)
        {
            var clientConfigs = this.Settings.GetSetting(SettingPaths.ClientConfigs);

            return clientConfigs.Children.Count > 1;
        }

        /// <summary>
        /// Applies the same one-step move to the client list and the server list, found by ID, so
        /// both keep matching positions. For example, index 2 is removed and reinserted at 1. A
        /// configuration already first, or missing from a list, leaves that list unchanged.
        /// </summary>
        public void MoveConfigUp(string configId)
        {
            MetaSetting config = SearchConfigForID(SettingPaths.ClientConfigs, configId);
            if (config != null)
            {
                MetaSetting parent = config.Parent;
                int index = parent.Children.IndexOf(config);
                if (index > 0)
                {
                    parent.Children.Remove(config);
                    parent.Children.Insert(index - 1, config);
                }
            }

            config = SearchConfigForID(SettingPaths.ConnectionConfigurations, configId);
            if (config != null)
            {
                MetaSetting parent = config.Parent;
                int index = parent.Children.IndexOf(config);
                if (index > 0)
                {
                    parent.Children.Remove(config);
                    parent.Children.Insert(index - 1, config);
                }
            }
        }

        /// <summary>
        /// Mirrors MoveConfigUp. The bounds check keeps the last entry in place, so index 1 of 3
        /// moves to 2, while index 2 of 3 stays.
        /// </summary>
        public void MoveConfigDown(string configId)
        {
            MetaSetting config = SearchConfigForID(SettingPaths.ClientConfigs, configId);
            if (config != null)
            {
                MetaSetting parent = config.Parent;
                int index = parent.Children.IndexOf(config);
                if (index >= 0 && index < parent.Children.Count - 1)
                {
                    parent.Children.Remove(config);
                    parent.Children.Insert(index + 1, config);
                }
            }

            config = SearchConfigForID(SettingPaths.ConnectionConfigurations, configId);
            if (config != null)
            {
                MetaSetting parent = config.Parent;
                int index = parent.Children.IndexOf(config);
                if (index >= 0 && index < parent.Children.Count - 1)
                {
                    parent.Children.Remove(config);
                    parent.Children.Insert(index + 1, config);
                }
            }
        }
        
        /// <summary>
        /// Returns the first child under path whose ConfigID value equals matchId, or null when the
        /// path, its children or a match is missing. A child without a ConfigID setting compares as
        /// null.
        /// </summary>
        public MetaSetting SearchConfigForID(string path, string matchId)
        {
            var root = this.Settings[path];

            if(root != null)
            {
                if(root.Children != null)
                {
                    foreach (var config in root.Children)
                    {
                        var id = config[SettingPaths.ConfigID];
                        if(id?.ValueStr == matchId)
                        {
                            return config;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the first configuration with this ID from the client list and from the server
        /// list.
        /// </summary>
        public void RemoveConfigID(string ConfigID)
        {
            var clientConfigs = this.Settings[SettingPaths.ClientConfigs];
            for(int i = 0; i < clientConfigs.Children.Count(); i++)
            {
                if(clientConfigs.Children[i][SettingPaths.ConfigID].ValueStr == ConfigID)
                {
                    clientConfigs.Children.RemoveAt(i);
                    break;
                }
            }

            var connConfigs = this.Settings[SettingPaths.ConnectionConfigurations];
            for (int i = 0; i < connConfigs.Children.Count(); i++)
            {
                if (connConfigs.Children[i][SettingPaths.ConfigID].ValueStr == ConfigID)
                {
                    connConfigs.Children.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Creates a paired client and server configuration under a fresh GUID and returns that
        /// GUID. The client side gets the default name. The server side starts from the ping
        /// server's template, with the ID written to its ConnConfigDb setting.
        /// </summary>
        public string CreateNewConfig()
        {
            ClientConfiguration clientConfiguration = new ClientConfiguration(new SharedConfiguration());

            clientConfiguration.ID = Guid.NewGuid().ToString();
            clientConfiguration.Name = "lab ip";

            MetaSettings clientMetaSettings = new MetaSettings(clientConfiguration);

            this.Settings.GetSetting(SettingPaths.ClientConfigs).AddChild(clientMetaSettings.Root);

            MetaSettings serverMetaSettings = _pingServer.GetNewServerConfig();

            serverMetaSettings.GetSetting(SettingPaths.ConnConfigDb).SetValue(clientConfiguration.ID);

            this.Settings.GetSetting(SettingPaths.ConnectionConfigurations).AddChild(serverMetaSettings.Root);
            
            return clientConfiguration.ID;
        }

        /// <summary>
        /// Copies both the client and server configurations for cloneID under a new GUID. Each
        /// copy's name is the client name with "Copy" appended, and each is added to the same
        /// parent as its source. Throws when either list has no configuration with that ID.
        /// </summary>
        public string CloneConfigID(string cloneID)
        {
            string newID = Guid.NewGuid().ToString();

            MetaSetting configToClone = SearchConfigForID(SettingPaths.ClientConfigs, cloneID);

            if (configToClone == null)
            {
                throw new Exception("No CLient Config exists for the given clientID: " + cloneID);
            }

           
            MetaSetting newClientSetting = configToClone.Copy(new MetaSetting(), false);

            newClientSetting[SettingPaths.ConfigID].SetValue(newID);
            newClientSetting[SettingPaths.ClientConfigName].SetValue(configToClone[SettingPaths.ClientConfigName].ValueStr + "Copy");

            configToClone.Parent.AddChild(newClientSetting);


            MetaSetting configToCloneConn = SearchConfigForID(SettingPaths.ConnectionConfigurations, cloneID);

            if(configToCloneConn == null)
            {
                throw new Exception("No server Config exists for the given serverID: " + cloneID);
            }
            
            MetaSetting newServerSetting = configToCloneConn.Copy(new MetaSetting(), false);

            newServerSetting[SettingPaths.ConfigID].SetValue(newID);
            newServerSetting[SettingPaths.ClientConfigName].SetValue(configToClone[SettingPaths.ClientConfigName].ValueStr + "Copy");

            configToCloneConn.Parent.AddChild(newServerSetting);

            return newID;
        }

        /// <summary>
        /// The order matters. TraitTree must exist before MergeLayouts, and the client settings
        /// before PrepareClientConfigurations. MergeSettings runs last so the Settings setter can
        /// attach the finished tree to the layout.
        /// </summary>
        public void Load()
        {
            ILicense license = _currentLicenseGetter();


            // The license's effective mode picks which stored client layout is used.
            LayoutInfo layout = _storage.GetClientLayout(license.EffectiveMode);
            TraitTree = JsonConvert.DeserializeObject<TraitTree>(layout.Traits);

            _clientSettings = _storage.GetClientSettings();

            MetaSettings serverSettings = null;

            IMetaStuff serverConfigJson = _pingServer.GetSettingMetaUI(SettingPaths.ServerSettings);

            if(serverConfigJson != null)
            {
                // Server settings are used only when both traits and settings come back. Otherwise
                // serverSettings stays null and MergeSettings builds a client-only tree.
                if (serverConfigJson.Traits != null && serverConfigJson.Settings != null)
                {
                    serverSettings = MetaSettings.Deserialize(serverConfigJson.Settings);

                    serverSettings.Init();

                    TraitTree serverTraits = JsonConvert.DeserializeObject<TraitTree>(serverConfigJson.Traits);

                    MergeLayouts(serverTraits);

                    PrepareClientConfigurations(serverSettings);
                }
            }

            MergeSettings(serverSettings);
        }


        /// <summary>
        /// Returns an empty string when no configuration is selected or it has no ping settings.
        /// </summary>
        public string GetPingType()
        {
            if(_currentConfigMeta != null)
            {
                var ping = _currentConfigMeta[SettingPaths.PingSettings];
                if (ping != null)
                {
                    return ping[SettingPaths.PingType].ValueStr;
                }
            }
            
            return "";
        }

        /// <summary>
        /// Needs CurrentConfigMeta set. When a ping type is stored, it reapplies it and passes
        /// reset as true only when no current ping settings children exist, so stored values
        /// survive a reload.
        /// </summary>
        public void SetInitialPingType()
        {
            
            MetaSetting curPingType = _currentConfigMeta[SettingPaths.PingSettings];
            var type = curPingType[SettingPaths.PingType];
            var curPingSettings = curPingType[SettingPaths.CurPingSettings];

            if (!string.IsNullOrEmpty(type.ValueStr))
            {
                bool hasSettings = curPingSettings.Children != null && curPingSettings.Children.Count > 0;
                SetPingType(type.ValueStr, !hasSettings);
            }

        }


        /// <summary>
        /// Does nothing when the ping server has no metadata for this type. Otherwise it merges the
        /// type's traits into the layout and attaches its settings under the current
        /// configuration's ping settings. Then it records the template and raises PingTypeChanged.
        /// </summary>
        public void SetPingType(string pingTypeName, bool reset = true)
        {
            IMetaStuff packetTypeMeta = _pingServer.GetPacketTypeMeta(pingTypeName);

            if (packetTypeMeta == null)
            {
                return;
            }

            TraitTree tree = JsonConvert.DeserializeObject<TraitTree>(packetTypeMeta.Traits);

            MergeLayouts(tree);
            MetaSettings curPingSettings = null;
            curPingSettings = MetaSettings.Deserialize(packetTypeMeta.Settings);

            // Renaming the root lets the attached settings be found by SetInitialPingType's
            // CurPingSettings lookup.
            curPingSettings.Root.Name = SettingPaths.CurPingSettings;
            _currentConfigMeta[SettingPaths.PingSettings].AddWithChildren(curPingSettings.Root, reset);
            PingTypeTemplate = packetTypeMeta.Template;

            if (PingTypeChanged != null)
            {
                PingTypeChanged(pingTypeName);
            }
        }

        /// <summary>
        /// Writes the client subtree back into the client settings, then appends the hidden
        /// configurations so they are stored too.
        /// </summary>
        public void Save()
        {
            Settings[SettingPaths.ClientSettings].Save(_clientSettings);
            
            _clientSettings.Configurations.AddRange(_hiddenClientConfigs);

            // When server configurations exist, each one takes the name and display settings of
            // the client configuration with the same ID. A client name is copied only when it is
            // non-empty. The client settings are saved, then the server configuration subtree is
            // sent to the ping server as the root of a new settings object.
            var serverConfigs = Settings.GetSetting(SettingPaths.ConnectionConfigurations);
            if (serverConfigs != null)
            {
                var serverConfigList = Settings[SettingPaths.ConnectionConfigurations];
                if (serverConfigList != null)
                {
                    if (serverConfigList.Children != null)
                    {
                        for (int i = 0; i < serverConfigList.Children.Count; i++)
                        {
                            var config = serverConfigList.Children[i];
                            var clientConfig = _clientSettings.Configurations.FirstOrDefault(c => c.ID == config[SettingPaths.ConfigID].ValueStr);
                            if (clientConfig != null)
                            {
                                if (!String.IsNullOrEmpty(clientConfig.Name))
                                {
                                    config[SettingPaths.ClientConfigName].SetValue(clientConfig.Name);
                                }
                                config[SettingPaths.DisplaySettings].Save(clientConfig.Shared);
                            }
                        }
                    }
                }

                _storage.SaveClientSettings(_clientSettings);

                MetaSettings newServerSettings = new MetaSettings();
                newServerSettings.Root = serverConfigs;
                _pingServer.SaveMetaSettings(newServerSettings);
            }
            else
            {
                _storage.SaveClientSettings(_clientSettings);
            }
        }
    }
}
