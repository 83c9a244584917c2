namespace CoreLib
{
    internal sealed class PluginEditor
	{
		internal static void JoinDisk(ref bool? propStoreLength)
		{
			propStoreLength = default(bool?);
		}
	}
}
