namespace CoreLib
{
    // Types that only the holders in OctalWindow.cs name (EditorEditor._pluginHelper, ProjectOptions._registryInfo).
    internal sealed class PluginHelper
    {
    }

    internal sealed class RegistryInfo
    {
    }

}
