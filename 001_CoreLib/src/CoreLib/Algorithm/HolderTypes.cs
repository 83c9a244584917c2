namespace CoreLib
{
    // Types that only the holders in OctalWindow.cs name (EditorEditor._pluginHelper, ProjectOptions._registryInfo).
    internal sealed class PluginHelper
    {
    }

    internal sealed class RegistryInfo
    {
    }

    /// <summary>The factory type EmulatorOptions.CleanStub keeps (nothing calls it yet).</summary>
    public sealed partial class DiskSerializer
    {
    }
}
