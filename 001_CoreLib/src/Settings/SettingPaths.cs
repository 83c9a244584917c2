namespace Seldevel.Settings
{
    /// <summary>
    /// Paths of settings in the MetaSettings trees of the options editor. A path is a setting name, or names
    /// joined by '.', the first found anywhere in the tree and the rest below it.
    /// </summary>
    public static class SettingPaths
    {
        public const string ClientSettings = "ClientSettings";
        public const string ServerSettings = "ServerSettings";
        public const string ClientConfigs = "ClientSettings.Configurations";
        public const string ConnectionConfigurations = "ServerSettings.Configurations";
        public const string ConfigID = "ID";
        public const string ConnConfigDb = "ID";
        public const string ClientConfigName = "Name";
        public const string DisplaySettings = "Shared";
        public const string PingSettings = "Engine";
        public const string PingType = "PingTypeID";
        public const string CurPingSettings = "PacketGenSettings";
    }
}
