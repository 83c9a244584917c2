namespace CoreLib
{
    internal sealed class OutlineSerializer
	{
		internal static PluginAttribute JoinDisk(object propStoreLength)
		{
			return (PluginAttribute)propStoreLength;
		}
	}
}
